/*
 * Keeps study roles mapped to host audio endpoints and drives the native mixer for them. Volumes
 * set with storing are kept in volumes, which ResetVolumes writes back and SaveConfiguration
 * persists. LoadConfiguration swaps in a loaded set and reapplies it. A periodic timer runs
 * CheckVolumes to raise change events, and a one-shot timer gathers native audio events. The
 * dictionaries and the native pointer are guarded by sync, and ReleaseMixer nulls the pointer so
 * that late timer callbacks return.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using CMC;
using Logger;

namespace MixerControl
{
	public partial class Mixer
	{
		// how long the audio events of a burst are gathered before they are dispatched
		private const int AudioEventDelay = 500;

		/// <summary>
		/// Every dictionary starts empty, so a new mixer has no associations or stored volumes; the
		/// check timer starts at once with VolumeUpdateTime as delay and period, running
		/// CheckVolumes on pool threads until ReleaseMixer.
		/// </summary>
		public unsafe Mixer(String folder)
		{
			this.sync = new Object();
			this.SyncAudioEvent = new Object();
			this.associations = new Dictionary<int, AudioDevice>();
			this.volumes = new Dictionary<int, float>();
			this.oldVolumes = new Dictionary<int, float>();
			this.volumeChangedHandlers = new List<VolumeChangedHandler>();

			this.defaultFolder = folder != null ? folder : AppDomain.CurrentDomain.BaseDirectory;
			this.defaultFile = Path.Combine(this.defaultFolder, "mixer.xml");
			this.deviceAssociationFilename = Path.Combine(this.defaultFolder, "DeviceAssociations.txt");

			this.volumeMixer = IVolumeMixer.Create(OnAudioDeviceEvent);
			this.isSidetoneSupported = this.volumeMixer->IsSidetoneSupported();

			this.audioEventTimer = new System.Timers.Timer(AudioEventDelay);
			// One-shot: the timer fires once per Start, which lets OnAudioDeviceEvent restart it
			// for each event of a burst.
			this.audioEventTimer.AutoReset = false;
			this.audioEventTimer.Elapsed += DeviceEventTimerHandler;
			this.volumeCheckTimer = new Timer(CheckVolumes, null, VolumeUpdateTime, VolumeUpdateTime);
		}

		#region ReleaseMixer

		/// <summary>
		/// Timers and event delivery are stopped first and the native mixer released last;
		/// Timer.Dispose does not wait for a running callback, so the release is done under sync
		/// and leaves volumeMixer null for callbacks to test.
		/// </summary>
		private unsafe void ReleaseMixer()
		{
			SetVolumeResetInterval(0);
			lock(sync)
			{
				if (volumeCheckTimer != null)
					volumeCheckTimer.Dispose();
				volumeCheckTimer = null;
			}
			audioEventTimer.Dispose();
			StopReceivingSoundDeviceEvents();
			// a timer callback that is still running uses the native mixer only under sync, while it is there
			lock(sync)
			{
				if (volumeMixer != null)
					IVolumeMixer.Release(volumeMixer);
				volumeMixer = null;
			}
		}

		#endregion

		#region GetAudioDevices

		/// <summary>
		/// Copies each endpoint of the given type into an AudioDevice; volumeMixer is read without
		/// sync, and AssociateNearestDevices calls this while holding it.
		/// </summary>
		private unsafe List<AudioDevice> GetAudioDevices(DeviceType type)
		{
			List<AudioDevice> devices = new List<AudioDevice>();
			foreach (Endpoint endpoint in volumeMixer->GetEndpoints((int)type))
			{
				AudioDevice device = new AudioDevice();
				device.FullName = endpoint.FullName;
				device.DeviceName = endpoint.DeviceName;
				device.LineName = endpoint.LineName;
				device.Type = type;
				device.IsDefault = endpoint.IsDefault;
				device.HardwareId = endpoint.HardwareId;
				devices.Add(device);
			}
			return devices;
		}

		private void AssociateDevice(StudyAudioDevice study, AudioDevice device)
		{
			lock(sync)
			{
				associations[(int)study] = device;
			}
		}

		#endregion

		#region Volume

		/// <summary>
		/// The volume is stored only after the native call succeeded, so a failed set keeps the
		/// earlier stored value; ResetVolumes passes false so restoring does not rewrite what it
		/// reads.
		/// </summary>
		private unsafe void SetVolume(StudyAudioDevice study, float volume, bool store)
		{
			AudioDevice device = GetAssociatedDevice(study);
			if (device == null)
				throw new NoDeviceAssociatedException(study);
			if (!volumeMixer->SetVolume(device.FullName, volume))
				throw new SetVolumeFailedException(study);
			if (store)
			{
				lock(sync)
				{
					volumes[(int)study] = volume;
				}
			}
		}

		public unsafe float GetVolume(StudyAudioDevice study)
		{
			AudioDevice device = GetAssociatedDevice(study);
			if (device == null)
				throw new NoDeviceAssociatedException(study);
			float volume;
			if (!volumeMixer->GetVolume(device.FullName, out volume))
				throw new GetVolumeFailedException(study);
			return volume;
		}

		private unsafe void ResetVolumes()
		{
			List<KeyValuePair<int, float>> stored;
			lock(sync)
			{
				stored = new List<KeyValuePair<int, float>>(volumes);
			}
			foreach (KeyValuePair<int, float> volume in stored)
			{
				try
				{
					lock(sync)
					{
						// A null volumeMixer means ReleaseMixer ran; the whole pass ends instead
						// of calling the released mixer.
						if (volumeMixer == null)
							return;
						SetVolume((StudyAudioDevice)volume.Key, volume.Value, false);
					}
				}
				catch (Exception e)
				{
					// A failing study, such as one whose device was pulled, is logged and the
					// others are still reset.
					LoggerClient.Log.LogError(CATEGORY, "Mixer::ResetVolumes " + e.Message);
				}
			}
		}

		// volumeCheckTimer: raises VolumeChanged and SidetoneChanged for changes made behind the mixer's back
		private unsafe void CheckVolumes(object state)
		{
			List<int> studies;
			lock(sync)
			{
				studies = new List<int>(associations.Keys);
			}
			foreach (int study in studies)
			{
				try
				{
					float volume;
					lock(sync)
					{
						if (volumeMixer == null)
							return;
						volume = GetVolume((StudyAudioDevice)study);
					}
					float lastVolume;
					// A study's first reading only fills oldVolumes; after that a change raises
					// VolumeChanged, e.g. 0.5 read as 0.7 raises it with 0.7. The handler runs
					// outside sync, and if it releases the mixer the next study finds volumeMixer
					// null and returns.
					if (oldVolumes.TryGetValue(study, out lastVolume) && lastVolume != volume && volumeChanged != null)
						volumeChanged(this, new VolumeChangedEventArgs((StudyAudioDevice)study, volume));
					oldVolumes[study] = volume;
				}
				catch (Exception e)
				{
					LoggerClient.Log.LogError(CATEGORY, "Mixer::CheckVolumes " + e.Message);
				}
			}
			if (isSidetoneSupported)
			{
				SidetoneDevice sidetone;
				lock(sync)
				{
					if (volumeMixer == null)
						return;
					sidetone = GetSidetone();
				}
				// Unlike volumes there is no first-reading skip, so any difference from the values
				// last recorded raises SidetoneChanged.
				if (sidetone.IsMuted != oldIsMuted || sidetone.Volume != oldVolume)
				{
					oldIsMuted = sidetone.IsMuted;
					oldVolume = sidetone.Volume;
					if (SidetoneChanged != null)
						SidetoneChanged(this, new SidetoneChangedEventArgs(true, sidetone.Volume, sidetone.IsMuted));
				}
			}
		}

		#endregion

		#region Sidetone

		private unsafe void SetSidetoneMute(bool isMuted)
		{
			if (!volumeMixer->SetSidetoneMute(isMuted))
				throw new InvalidOperationException("Set sidetone mute failed");
		}

		private unsafe void SetSidetoneVolume(float volume)
		{
			if (!volumeMixer->SetSidetoneVolume(volume))
				throw new InvalidOperationException("Set sidetone volume failed");
		}

		private unsafe SidetoneDevice GetSidetone()
		{
			SidetoneDevice sidetone = new SidetoneDevice();
			volumeMixer->GetSidetoneMute(out sidetone.IsMuted);
			volumeMixer->GetSidetoneVolume(out sidetone.Volume);
			return sidetone;
		}

		#endregion

		#region Configuration

		public void LoadConfiguration(String path)
		{
			Dictionary<int, AudioDevice> loadedAssociations = new Dictionary<int, AudioDevice>();
			Dictionary<int, float> loadedVolumes = new Dictionary<int, float>();
			SidetoneDevice sidetone = new SidetoneDevice();
			Dictionary<String, float> loadedValues = new Dictionary<String, float>();
			// Settings are read into new containers first, so a load that throws leaves the mixer
			// unchanged; the three are then swapped in together under sync.
			Storage.LoadSettings(path, loadedAssociations, loadedVolumes, sidetone, loadedValues);
			lock(sync)
			{
				this.associations = loadedAssociations;
				this.volumes = loadedVolumes;
				this.storagevalues = loadedValues;
			}
			// Volumes and sidetone are written to the devices only after the swap, so ResetVolumes
			// sees the loaded values.
			ResetVolumes();
			ResetSidetone(sidetone);
		}

		public void SaveConfiguration(String path)
		{
			lock(sync)
			{
				Storage.SaveSettings(path, associations, volumes, GetSidetone(), storagevalues);
			}
		}

		#endregion

		#region Device events

		public override unsafe void OnAudioDeviceEvent(char* pwstrDeviceId, _AudioEventType eventType)
		{
			LoggerClient.Log.LogInformation(CATEGORY, "Audio event " + eventType + " for " + new String(pwstrDeviceId));
			lock (this.SyncAudioEvent)
			{
				this.bAudioEventsReceived = true;
				if (eventType == _AudioEventType.DeviceAdded || eventType == _AudioEventType.DeviceRemoved)
					this.bAudioEventsNewDevice = true;
				// Restarting the 500 ms timer on each event gathers a burst: events at 0 and 100
				// ms give one elapse near 600 ms, with the flags telling whether any event added
				// or removed a device.
				this.audioEventTimer.Stop();
				this.audioEventTimer.Start();
			}
		}

		private unsafe void UpdateUSBDHeadsetDriver()
		{
			lock(sync)
			{
				if (volumeMixer == null)
					return;
				// Sidetone support is reread, as a headset's sidetone endpoint may come or go;
				// skipped once the mixer is released.
				this.isSidetoneSupported = volumeMixer->IsSidetoneSupported();
			}
			LoggerClient.Log.LogInformation(CATEGORY, "UpdateUSBDHeadsetDriver: sidetone supported: " + this.isSidetoneSupported);
		}

		// Associates each study device with the present device of its type that was connected last for the first time.
		private void AssociateNearestDevices()
		{
			bool changed = false;
			lock(sync)
			{
				List<String> order = new List<String>();
				if (File.Exists(deviceAssociationFilename))
					order.AddRange(File.ReadAllLines(deviceAssociationFilename));
				List<AudioDevice> present = GetAudioDevices(DeviceType.Playback);
				present.AddRange(GetAudioDevices(DeviceType.Capture));
				foreach (AudioDevice device in present)
				{
					// A name already in the list keeps its place, so a device plugged in again
					// does not become newest.
					if (!order.Contains(device.FullName))
						order.Add(device.FullName);
				}
				File.WriteAllLines(deviceAssociationFilename, order.ToArray());

				foreach (int study in new List<int>(associations.Keys))
				{
					AudioDevice nearest = null;
					foreach (AudioDevice device in present)
					{
						// Among present devices of the association's type, the latest first seen
						// wins: with order Speakers (Realtek), Microphone (Realtek), Headset
						// Speakers (USB), Playback moves from index 0 to the headset at index 2,
						// and back when it is pulled. Studies with no present device of their type
						// keep theirs.
						if (device.Type == associations[study].Type
							&& (nearest == null || order.IndexOf(device.FullName) > order.IndexOf(nearest.FullName)))
							nearest = device;
					}
					if (nearest != null && !nearest.Equals(associations[study]))
					{
						AssociateDevice((StudyAudioDevice)study, nearest);
						changed = true;
					}
				}
			}
			// One event per call however many studies moved, raised after sync is released.
			if (changed)
				OnDeviceAssociationsChanged(EventArgs.Empty);
		}

		#endregion
	}
}
