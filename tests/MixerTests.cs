/*
 * Checks the mixer against the in-memory host. xUnit builds a new instance per test, so each test
 * starts with a fresh temporary folder, Realtek speakers and microphone plugged, and a new Mixer.
 * Dispose then disposes the mixer, pulls every endpoint the test plugged and deletes the folder,
 * as the host's endpoint list is static. Timer-driven behaviour is awaited with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CMC;
using Xunit;

// the stand-ins hold static state
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MixerControl.Tests
{
	public class MixerTests : IDisposable
	{
		private readonly String folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		/// <summary>
		/// Pull removes an endpoint from this list, so Dispose pulls each remaining endpoint once.
		/// </summary>
		private readonly List<Endpoint> plugged = new List<Endpoint>();
		private readonly Endpoint speakers;
		private readonly Endpoint microphone;
		private readonly Mixer mixer;

		public MixerTests()
		{
			Directory.CreateDirectory(folder);
			speakers = Plug("Speakers (Realtek)", 0, true, false);
			microphone = Plug("Microphone (Realtek)", 1, true, false);
			mixer = new Mixer(folder);
		}

		public void Dispose()
		{
			mixer.Dispose();
			foreach (Endpoint endpoint in plugged)
				IVolumeMixer.Pull(endpoint);
			Directory.Delete(folder, true);
		}

		private Endpoint Plug(String name, int type, bool isDefault, bool hasSidetone)
		{
			Endpoint endpoint = new Endpoint { FullName = name, DeviceName = name, Type = type, IsDefault = isDefault, HasSidetone = hasSidetone };
			IVolumeMixer.Plug(endpoint);
			plugged.Add(endpoint);
			return endpoint;
		}

		private void Pull(Endpoint endpoint)
		{
			IVolumeMixer.Pull(endpoint);
			plugged.Remove(endpoint);
		}

		private static void WaitFor(Func<bool> condition)
		{
			// Polls up to 100 times 50 ms, about five seconds, then asserts once more, so a
			// condition that never holds fails the test.
			for (int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(50);
			Assert.True(condition());
		}

		[Fact]
		public void DefaultAssociationsTakeTheDefaultEndpoints()
		{
			// A non-default playback endpoint, which the default associations must pass over.
			Plug("HDMI Output", 0, false, false);
			mixer.SetDefaultAssociations();
			Assert.Equal(microphone.FullName, mixer.GetAssociatedDevice(StudyAudioDevice.Microphone).FullName);
			Assert.Equal(speakers.FullName, mixer.GetAssociatedDevice(StudyAudioDevice.Playback).FullName);
			Assert.Equal(speakers.FullName, mixer.GetAssociatedDevice(StudyAudioDevice.Loopback).FullName);
			Assert.Null(mixer.GetAssociatedDevice(StudyAudioDevice.LineIn));
		}

		[Fact]
		public void SetVolumeReachesTheEndpointAndFailsWithoutOne()
		{
			mixer.SetDefaultAssociations();
			mixer.SetVolume(StudyAudioDevice.Playback, 0.25f);
			Assert.Equal(0.25f, speakers.Volume);
			Assert.Equal(0.25f, mixer.GetVolume(StudyAudioDevice.Playback));
			Assert.Throws<NoDeviceAssociatedException>(() => mixer.SetVolume(StudyAudioDevice.LineIn, 0.5f));
			// Without sound device events the Playback association still names the pulled
			// speakers, so the host finds no endpoint and the set fails.
			Pull(speakers);
			Assert.Throws<SetVolumeFailedException>(() => mixer.SetVolume(StudyAudioDevice.Playback, 0.5f));
		}

		[Fact]
		public void VolumeResetRestoresTheStoredVolumeUntilStopped()
		{
			mixer.SetDefaultAssociations();
			mixer.SetVolume(StudyAudioDevice.Playback, 0.4f);
			speakers.Volume = 0.9f;
			mixer.SetVolumeResetInterval(100);
			WaitFor(() => speakers.Volume == 0.4f);
			mixer.SetVolumeResetInterval(0);
			// The pauses let a reset already under way finish, then show that none follows: the
			// 0.9 set afterwards stays.
			Thread.Sleep(200);
			speakers.Volume = 0.9f;
			Thread.Sleep(300);
			Assert.Equal(0.9f, speakers.Volume);
		}

		[Fact]
		public void ResetSidetoneSetsTheHeadsetWhereSupported()
		{
			// Before any sidetone endpoint exists this call must complete without throwing.
			mixer.ResetSidetone(new SidetoneDevice { IsMuted = true, Volume = 0.3f });
			Endpoint headset = Plug("Headset Microphone (USB)", 1, false, true);
			mixer.ResetSidetone(new SidetoneDevice { IsMuted = true, Volume = 0.3f });
			Assert.True(headset.SidetoneMuted);
			Assert.Equal(0.3f, headset.SidetoneVolume);
		}

		[Fact]
		public void ChangesBehindTheMixersBackRaiseEvents()
		{
			mixer.SetDefaultAssociations();
			Endpoint headset = Plug("Headset Microphone (USB)", 1, false, true);
			// The mixer read sidetone support as false when it was built, so this waits for it to
			// reread it after the plug.
			WaitFor(() => mixer.IsSidetoneSupported);
			VolumeChangedEventArgs volumeChange = null;
			SidetoneChangedEventArgs sidetoneChange = null;
			mixer.VolumeChanged += (sender, e) => volumeChange = e;
			mixer.SidetoneChanged += (sender, e) => sidetoneChange = e;
			// Waiting past one check period lets CheckVolumes record first readings, which raise
			// nothing; a change made before them would go unseen.
			Thread.Sleep(Mixer.VolumeUpdateTime + 500);
			microphone.Volume = 0.7f;
			headset.SidetoneVolume = 0.6f;
			WaitFor(() => volumeChange != null && sidetoneChange != null);
			Assert.Equal(StudyAudioDevice.Microphone, volumeChange.Device);
			Assert.Equal(0.7f, volumeChange.Volume);
			Assert.Equal(0.6f, sidetoneChange.Volume);

			// disposed while the check runs: the check reads no more from the released mixer
			int changes = 0;
			// Speakers back both Playback and Loopback, so one change would raise two events; the
			// handler disposes the mixer at the first, and changes stays 1 because the check finds
			// volumeMixer null before the second.
			mixer.VolumeChanged += (sender, e) => { changes++; mixer.Dispose(); };
			speakers.Volume = 0.5f;
			WaitFor(() => changes > 0);
			Thread.Sleep(200);
			Assert.Equal(1, changes);
		}

		[Fact]
		public void StorageValueChangesRaiseAnEvent()
		{
			int changes = 0;
			mixer.StorageValueChanged += (sender, e) => changes++;
			mixer.SetStorageValue("gain", 2f);
			// Setting an equal value raises nothing: 2, 2, 3 gives two events.
			mixer.SetStorageValue("gain", 2f);
			mixer.SetStorageValue("gain", 3f);
			Assert.Equal(2, changes);
			float value = 0f;
			Assert.True(mixer.GetStorageValue("gain", ref value));
			Assert.Equal(3f, value);
			Assert.False(mixer.GetStorageValue("unknown", ref value));
		}

		[Fact]
		public void SavedConfigurationLoadsIntoANewMixer()
		{
			Endpoint headset = Plug("Headset Microphone (USB)", 1, false, true);
			mixer.SetDefaultAssociations();
			mixer.SetVolume(StudyAudioDevice.Playback, 0.3f);
			mixer.SetVolume(StudyAudioDevice.Microphone, 0.6f);
			mixer.ResetSidetone(new SidetoneDevice { IsMuted = true, Volume = 0.2f });
			mixer.SetStorageValue("gain", 1.5f);
			mixer.SaveConfiguration();
			// The devices are moved off the saved values so the loaded mixer's restoring shows:
			// volumes return to 0.3 and 0.6, sidetone to muted at 0.2.
			speakers.Volume = microphone.Volume = 1f;
			mixer.ResetSidetone(new SidetoneDevice());

			using (Mixer loaded = new Mixer(folder))
			{
				loaded.LoadConfiguration();
				Assert.Equal(speakers.FullName, loaded.GetAssociatedDevice(StudyAudioDevice.Loopback).FullName);
				Assert.Equal(DeviceType.Capture, loaded.GetAssociatedDevice(StudyAudioDevice.Microphone).Type);
				Assert.Equal(0.3f, speakers.Volume);
				Assert.Equal(0.6f, microphone.Volume);
				Assert.True(headset.SidetoneMuted);
				Assert.Equal(0.2f, headset.SidetoneVolume);
				float value = 0f;
				Assert.True(loaded.GetStorageValue("gain", ref value));
				Assert.Equal(1.5f, value);
			}
		}

		[Fact]
		public void LoadConfigurationRejectsMissingAndBadFiles()
		{
			Assert.Throws<FileNotFoundException>(() => mixer.LoadConfiguration());
			String bad = Path.Combine(folder, "bad.xml");
			File.WriteAllText(bad, "<Settings/>");
			InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => mixer.LoadConfiguration(bad));
			// The error for a file without the expected settings names the file's path.
			Assert.Contains(bad, e.Message);
		}

		[Fact]
		public void DeviceAssociationsExportWhatWasImported()
		{
			// Export must return the imported text exactly, line breaks and final newline
			// included.
			String text = "Speakers (USB)\r\nSpeakers (Realtek)\r\n";
			mixer.ImportDeviceAssociations(text);
			Assert.Equal(text, mixer.ExportDeviceAssociations());
		}

		[Fact]
		public void SoundDeviceEventsMoveAssociationsToTheNewestDevice()
		{
			mixer.SetDefaultAssociations();
			int changes = 0;
			mixer.DeviceAssociationsChanged += (sender, e) => changes++;
			mixer.StartReceivingSoundDeviceEvents();
			Endpoint headsetSpeakers = Plug("Headset Speakers (USB)", 0, false, false);
			Endpoint headsetMicrophone = Plug("Headset Microphone (USB)", 1, false, true);
			// No WaitFor here: the associations must have moved by the time Plug returns, which
			// the host's synchronous notifications allow.
			Assert.Equal(headsetSpeakers.FullName, mixer.GetAssociatedDevice(StudyAudioDevice.Loopback).FullName);
			Assert.Equal(headsetMicrophone.FullName, mixer.GetAssociatedDevice(StudyAudioDevice.Microphone).FullName);
			// One event per plug, though the first plug moves Playback and Loopback together.
			Assert.Equal(2, changes);

			Pull(headsetSpeakers);
			Pull(headsetMicrophone);
			// With the headsets gone the Realtek devices are the newest present ones again.
			Assert.Equal(speakers.FullName, mixer.GetAssociatedDevice(StudyAudioDevice.Playback).FullName);
			Assert.Equal(microphone.FullName, mixer.GetAssociatedDevice(StudyAudioDevice.Microphone).FullName);

			mixer.StopReceivingSoundDeviceEvents();
			Plug("Headset Speakers (USB)", 0, false, false);
			// After StopReceivingSoundDeviceEvents a new plug leaves the associations alone.
			Assert.Equal(speakers.FullName, mixer.GetAssociatedDevice(StudyAudioDevice.Playback).FullName);
		}

		[Fact]
		public void AudioDeviceEventsArriveOnceABurstAndFollowTheHeadset()
		{
			int events = 0;
			mixer.AudioDeviceEventOccured += (sender, e) => events++;
			Plug("Headset Speakers (USB)", 0, false, false);
			Endpoint headset = Plug("Headset Microphone (USB)", 1, false, true);
			// The two plugs come well within 500 ms, so the restarted one-shot timer gives one
			// event, and the second of sleep shows no late one follows.
			WaitFor(() => events == 1);
			Thread.Sleep(1000);
			Assert.Equal(1, events);
			Assert.True(mixer.IsSidetoneSupported);
			Pull(headset);
			// Pulling the only sidetone endpoint makes the reread support false.
			WaitFor(() => !mixer.IsSidetoneSupported);
		}
	}
}
