/*
 * Mixer links study device roles such as Microphone, Playback and Loopback to system audio
 * devices. It also manages their volumes, sidetone state, a map of extra named values and WMI
 * notifications about sound devices. The association and volume maps are keyed by the role cast to
 * int, and they are read and rebuilt under the sync lock, which also guards the volume subscriber
 * list. StartReceivingSoundDeviceEvents hooks a WMI watcher whose events reach DeviceEvent, which
 * reassociates roles; StopReceivingSoundDeviceEvents undoes this and allows a later restart.
 * DeviceEventTimerHandler turns audio event flags, guarded by SyncAudioEvent, into at most one
 * AudioDeviceEventOccured per tick.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.IO;
using Microsoft.Win32;
using System.Management;
using System.Security;
using System.Security.Principal;
using CMC;
using System.Management.Instrumentation;
using CMCCommon;
using Logger;

namespace MixerControl
{
	/// <summary>
	/// The Mixer class.
	/// Layer for managing and setting multiple audio devices/controls at once.
	/// Depends on classes which in turn depend on the Logger classes.
	/// All status reporting is via the trace file.
	/// </summary>
	public partial class Mixer:IAudioDeviceEventInterface,IDisposable
	{
		private const string CATEGORY = "MixerControl";

		public delegate void VolumeChangedHandler (Object sender, VolumeChangedEventArgs arg);
		/// <summary>
		/// The custom accessors mirror every subscriber in volumeChangedHandlers, so that remove
		/// can tell when the last listener leaves.
		/// </summary>
		public event VolumeChangedHandler VolumeChanged
		{
			add
			{
				lock(sync)
				{
					volumeChangedHandlers.Add(value);
					volumeChanged += value;
				}
			}
			remove
			{
				lock(sync)
				{
					// Removing a handler that was never added changes nothing, and an empty list
					// skips the whole block, so the timer is only disposed on the removal that
					// empties the list.
					if (volumeChangedHandlers.Count>0)
					{
						if (volumeChangedHandlers.Contains(value))
						{
							volumeChanged -= value;
							volumeChangedHandlers.Remove(value);
						}
						if (volumeChangedHandlers.Count==0)
						{
							// Clearing the field after disposal keeps a second removal from
							// disposing the same timer again.
							if (volumeCheckTimer!=null)
							{
								volumeCheckTimer.Dispose();
								volumeCheckTimer=null;
							}
						}
					}
				}
			}
		}
		private event VolumeChangedHandler volumeChanged;
		public delegate void SidetoneChangedHandler (Object sender, SidetoneChangedEventArgs arg);
		public event SidetoneChangedHandler SidetoneChanged;
		public delegate void ValueChangedHandler (Object sender, ValueChangedEventArgs arg);
		public event ValueChangedHandler StorageValueChanged;
		public event EventHandler DeviceAssociationsChanged;
		public event EventHandler AudioDeviceEventOccured;

		public const int VolumeUpdateTime = 1000;

		/// <summary>
		/// Holds the same handlers as the private volumeChanged event, because an event's
		/// invocation list cannot be counted from outside it.
		/// </summary>
		private List<VolumeChangedHandler> volumeChangedHandlers;
		private Dictionary<String, float> storagevalues = new Dictionary<string, float>();
		private Timer resetTimer;
		private Timer volumeCheckTimer;
		
		// allocated device objects to study device types (Microphone, Loopback etc)
		private Dictionary<int, AudioDevice> associations;
		/// <summary>
		/// Per-role volumes keyed by the StudyAudioDevice value cast to int, the same keying as
		/// associations; Storage writes and reads these maps.
		/// </summary>
		private Dictionary<int, float> volumes;
		private Dictionary<int, float> oldVolumes;
		
		private bool oldIsMuted;
		private float oldVolume;

		// Main Volume Mixer object
		unsafe private IVolumeMixer* volumeMixer;

		// the study device type currently receiving audio
		private StudyAudioDevice activeCaptureDevice;
		
		/// <summary>
		/// The parameterless LoadConfiguration and SaveConfiguration use defaultFile as their path.
		/// </summary>
		private String defaultFolder;
		private String defaultFile;
		/// <summary>
		/// Lock object shared by the event accessors, GetAssociatedDevice and
		/// SetDefaultAssociations.
		/// </summary>
		private Object sync;
		private Object tag = null;
		// used to synchronize the timer for Audio device events
		private Object SyncAudioEvent;

		private System.Timers.Timer audioEventTimer = null;

		public object Tag
		{
			get { return tag; }
			set { tag = value; }
		}

		#region IsSidetoneSupported

		private bool isSidetoneSupported;
		public bool IsSidetoneSupported
		{
			get { return isSidetoneSupported; }
		}

		#endregion

		// Constructor. First thing to call in a client
		public Mixer() 
			: this(null)
		{
		}

		/// <summary>
		/// Standard dispose pattern: the managed path runs once, and finalization is suppressed
		/// because cleanup has already happened.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			// Only the managed path releases the mixer; the other path just stops the WMI watcher.
			if (disposing)
			{
				ReleaseMixer();
			}
			else
			{
				StopReceivingSoundDeviceEvents();
			}
		}

		private unsafe void CancelSoundDeviceReceivingEvents()
		{
			StopReceivingSoundDeviceEvents();
		}

		#region GetAssociatedDevice

		/// <summary>
		/// An unassociated role yields null instead of an exception, so callers must check the
		/// result.
		/// </summary>
		public AudioDevice GetAssociatedDevice(StudyAudioDevice study)
		{
			lock(sync)
			{
				if (associations.ContainsKey((int)study))
					return associations[(int)study];
				return null;
			}
		}

		#endregion

		#region SetVolume

		public void SetVolume(StudyAudioDevice study, float volume)
		{
			SetVolume(study,volume,true);
		}

		#endregion

		#region SetVolumeResetInterval
		
		/// <summary>
		/// Zero stops the periodic reset. Any other value starts or reschedules the timer with due
		/// time 0, so ResetVolumes runs at once and then every ms milliseconds; for example, 5000
		/// gives an immediate reset and then one every 5 seconds.
		/// </summary>
		public void SetVolumeResetInterval(int ms)
		{
			if (ms == 0)
			{
				if (resetTimer != null)
					resetTimer.Dispose();
				resetTimer = null;
			}
			else
			{
				if (resetTimer == null)
				{
					resetTimer = new Timer(ResetVolumes, null, 0, ms);
				}
				else
				{
					resetTimer.Change(0,ms);
				}
			}
		}
		/// <summary>
		/// TimerCallback adapter; it runs on a thread-pool thread, so resets can overlap with calls
		/// from other threads.
		/// </summary>
		private void ResetVolumes(object state)
		{
			ResetVolumes();
		}

		#endregion

		#region ResetSidetone

		/// <summary>
		/// A null device is ignored. Mute is applied before volume, and any exception is swallowed,
		/// so if setting the mute throws, the volume is not set and the caller is not told.
		/// </summary>
		public void ResetSidetone(SidetoneDevice sidetoneDevice)
		{
			if (sidetoneDevice != null)
			{
				try
				{
					SetSidetoneMute(sidetoneDevice.IsMuted);
					SetSidetoneVolume(sidetoneDevice.Volume);
				}
				catch (Exception ) {}
			}
		}

		#endregion
		

		#region SetStorageValue

		// Additional miscellaneous settings for extensibility.
		public void SetStorageValue(String name, float value) 
		{
			
			// The event fires only for a new key or a changed value; storing 0.5 under the same
			// name twice raises it once. The comparison is exact float equality, and a null name
			// makes the dictionary throw.
			if (this.storagevalues != null)
			{
				if (!storagevalues.ContainsKey(name) 
					|| storagevalues[name] != value)
				{
					storagevalues[name] = value;
					if(this.StorageValueChanged != null)
					{
						this.StorageValueChanged(this, new ValueChangedEventArgs(name, value));
					}
				}
			}
		}

		#endregion

		#region GetStorageValue

		/// <summary>
		/// When the name is missing, value is left unchanged and false is returned.
		/// </summary>
		public bool GetStorageValue(String name, ref float value)
		{
			if (this.storagevalues != null && this.storagevalues.ContainsKey(name))
			{
				value = this.storagevalues[name];
				return true;
			}
			return false;
		}

		#endregion

		#region LoadConfiguration

		public void LoadConfiguration()
		{
			LoadConfiguration(this.defaultFile);
		}

		#endregion

		#region SaveConfiguration

		public void SaveConfiguration()
		{
			SaveConfiguration(this.defaultFile);
		}

		#endregion

		#region ExportDeviceAssociations
		/// <summary>
		/// Returns the association file text verbatim, or null after logging any read failure.
		/// </summary>
		public string ExportDeviceAssociations()
		{
			String rv = null;
			try
			{
				rv = File.ReadAllText(deviceAssociationFilename);
			}
			catch (Exception e)
			{
				LoggerClient.Log.LogError(CATEGORY, "Mixer::ExportDeviceAssociations Exception occured: " + e.ToString());
			}
			return rv;
		 }

		#endregion

		#region ImportDeviceAssociations

		/// <summary>
		/// Replaces the whole association file with the given text; failures are logged, not
		/// thrown.
		/// </summary>
		public void ImportDeviceAssociations(string sDeviceAssociationData)
		{
			try
			{
				// remove stale data
				File.WriteAllText(deviceAssociationFilename, sDeviceAssociationData);
			}
			catch (Exception e)
			{
				LoggerClient.Log.LogError(CATEGORY, "Mixer::ImportDeviceAssociations Exception occured: " + e.ToString());
			}
		 
		}

		#endregion 

		#region SetDefaultAssociations

		/// <summary>
		/// Rebuilds the associations from scratch: both maps are cleared first, so roles with no
		/// default device end up with no association and no stored volume.
		/// </summary>
		public void SetDefaultAssociations()
		{
			lock(sync)
			{
				if (this.associations!=null) this.associations.Clear();
				if (this.volumes!=null) this.volumes.Clear();
				
				// capture (microphone) device
				List<AudioDevice> capturedevices = GetAudioDevices(DeviceType.Capture);

				// Every capture device flagged as default leads to an AssociateDevice call for
				// Microphone, one call per flagged device.
				foreach (AudioDevice device in capturedevices)
				{
					if (device.IsDefault)
					{
						AssociateDevice(StudyAudioDevice.Microphone, device);
					}
				}

				// playback (playback and loopback) device
				List<AudioDevice> devices = GetAudioDevices(DeviceType.Playback);
				// The default playback device serves both Playback and Loopback.
				foreach (AudioDevice device in devices) 
				{
					if (device.IsDefault)
					{
						AssociateDevice(StudyAudioDevice.Playback, device);
						AssociateDevice(StudyAudioDevice.Loopback, device);
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// A non-null watcher marks event reception as active; Start checks it to avoid creating a
		/// second watcher.
		/// </summary>
		private ManagementEventWatcher managementEventWatcher;
		private EventArrivedEventHandler deviceEventHandler;
		// used to store the order in which devices were connected in previous runs
		private string deviceAssociationFilename;
		// true as soon as some audio events were received
		private volatile bool bAudioEventsReceived = false;
		// true as soon as some audio devices were removed or added
		// reset by the audio event handler timer and checked by the audio event creator timer
		private bool bAudioEventsNewDevice = false;

		#region		StartReceivingSoundDeviceEvents

		/// <summary>
		/// Builds a WMI query for sound device instance events, then attaches DeviceEvent and
		/// starts the watcher. Both steps log their errors instead of throwing, so callers get no
		/// failure signal apart from the trace.
		/// </summary>
		public void StartReceivingSoundDeviceEvents()
		{
			WqlEventQuery instanceOperCreationQuery = null;
			ManagementScope deviceScope = null;
			ManagementEventWatcher deviceEventWatcher = null;

			if (this.managementEventWatcher != null)
			{
				LoggerClient.Log.LogInformation(CATEGORY, "Object is already receiving sound device events. Returning...");
				return;
			}
			try
			{
				// Create the scope for WMI to query (i.e. the root namespace).
				deviceScope = new ManagementScope("root\\CIMV2");

				deviceScope.Options.EnablePrivileges = true;
				LoggerClient.Log.LogInformation(CATEGORY, "Setting up ManagementEventWatcher for sound devices...");
				// Initializes the query event for catching device state changes
				instanceOperCreationQuery = new WqlEventQuery();
				// __InstanceOperationEvent is the parent of the creation, deletion and
				// modification events, so all three kinds match.
				instanceOperCreationQuery.EventClassName = "__InstanceOperationEvent";
				// WMI polls for Win32_SoundDevice instance changes at this 2-second interval.
				instanceOperCreationQuery.WithinInterval = new TimeSpan(0,0,2);
				instanceOperCreationQuery.Condition = "TargetInstance ISA 'Win32_SoundDevice' ";
				// Instantiate the WMI event watcher
				deviceEventWatcher = new ManagementEventWatcher(deviceScope, instanceOperCreationQuery);
				// The field is set before the handler is attached, so Stop can find the watcher
				// even if attaching or starting fails.
				this.managementEventWatcher = deviceEventWatcher;
				LoggerClient.Log.LogInformation(CATEGORY, "ManagementEventWatcher set.");
			}
			catch (Exception e)
			{
				LoggerClient.Log.LogError(CATEGORY, e.ToString());
			}
			try
			{
				// setting up handler and listening USB events
				LoggerClient.Log.LogInformation(CATEGORY, "Setting up handler and starting to listen USB events...");
				// The delegate is kept in a field so Stop can unsubscribe it.
				EventArrivedEventHandler handler = new EventArrivedEventHandler(DeviceEvent);
				this.deviceEventHandler = handler;
				this.managementEventWatcher.EventArrived += handler;
				this.managementEventWatcher.Start();
				LoggerClient.Log.LogInformation(CATEGORY, "USB event handling started.");
			}
			catch (Exception e)
			{
				LoggerClient.Log.LogError(CATEGORY, e.ToString());
				if (deviceEventWatcher != null)
					deviceEventWatcher.Stop();
		   }

		}


		#endregion

		#region StopReceivingSoundDeviceEvents

		/// <summary>
		/// Stops the watcher, detaches the handler and clears the field so Start can run again.
		/// Calling it when not watching only logs, and errors are logged rather than thrown, so
		/// Dispose can call it freely.
		/// </summary>
		public void StopReceivingSoundDeviceEvents()
		{
			try
			{
				LoggerClient.Log.LogInformation(CATEGORY, "Disabling device event handling...");
				if (this.managementEventWatcher != null)
				{
					this.managementEventWatcher.Stop();
					// unregister the event handler
					if (this.deviceEventHandler!=null) this.managementEventWatcher.EventArrived -= deviceEventHandler;

					LoggerClient.Log.LogInformation(CATEGORY, "Device event handling disabled.");
					this.managementEventWatcher = null;
				}
				else
				{
					LoggerClient.Log.LogInformation(CATEGORY, "managementEventWatcher = null");
				}
			}
			catch (Exception e)
			{
				LoggerClient.Log.LogError(CATEGORY, e.ToString());
			}
		}
		#endregion

		/// <summary>
		/// Runs on a WMI event thread for any matching sound device event and reassociates roles
		/// each time.
		/// </summary>
		private void DeviceEvent(object sender, EventArrivedEventArgs e)
		{
			LoggerClient.Log.LogInformation(CATEGORY, "Event received from Win32_SoundDevice...");
			AssociateNearestDevices();
		}

		private void OnDeviceAssociationsChanged(EventArgs e)
		{
			if (this.DeviceAssociationsChanged!=null) this.DeviceAssociationsChanged(this, e);
		}

		/// <summary>
		/// Any number of flagged events between ticks produce a single AudioDeviceEventOccured. The
		/// headset driver is updated only if the new-device flag was set. Both flags are cleared
		/// under the lock so the next tick starts fresh.
		/// </summary>
		private void DeviceEventTimerHandler(object sender, System.Timers.ElapsedEventArgs e)
		{
			lock (this.SyncAudioEvent)
			{
				if (this.bAudioEventsReceived)
				{
					LoggerClient.Log.LogInformation(CATEGORY, "DeviceEventTimerHandler: Some events were received!");
					LoggerClient.Log.LogInformation(CATEGORY, "DeviceEventTimerHandler: Update USB headset driver.");
					if (this.bAudioEventsNewDevice)
						UpdateUSBDHeadsetDriver();
					this.bAudioEventsNewDevice = false;
					LoggerClient.Log.LogInformation(CATEGORY, "DeviceEventTimerHandler: Dispatch audio event to Study");
					if (this.AudioDeviceEventOccured != null) this.AudioDeviceEventOccured(this, new EventArgs());
				}
				this.bAudioEventsReceived = false;
			}
		}
	}
}
