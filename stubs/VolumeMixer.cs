// Stand-in for the native CMC volume mixer over Windows' Core Audio endpoints, which this machine lacks.
// It keeps the endpoints in memory; Plug and Pull do the host's part (a sound device plugged in or pulled out).
using System.Collections.Generic;
using System.Management;
using CMCCommon;

/// <summary>
/// The native mixer's audio event kinds.
/// </summary>
public enum _AudioEventType
{
	DeviceAdded,
	DeviceRemoved,
	DeviceStateChanged,
	DefaultDeviceChanged
}

namespace CMCCommon
{
	// the mixer's callback for audio device events
	public unsafe delegate void AudioDeviceEventCallback(char* pwstrDeviceId, _AudioEventType eventType);
}

namespace CMC
{

	public class Endpoint
	{
		public string FullName;
		public string DeviceName;
		public string LineName = "";
		// 0 = playback, 1 = capture
		public int Type;
		public bool IsDefault;
		public string HardwareId = "";
		public float Volume = 1f;
		// a USB headset's microphone
		public bool HasSidetone;
		public bool SidetoneMuted;
		public float SidetoneVolume;
	}

	public unsafe struct IVolumeMixer
	{
		private static readonly object sync = new object();
		private static readonly List<Endpoint> endpoints = new List<Endpoint>();
		private static readonly Dictionary<int, AudioDeviceEventCallback> callbacks = new Dictionary<int, AudioDeviceEventCallback>();
		private static int lastId;

		private int id;

		public static IVolumeMixer* Create(AudioDeviceEventCallback callback)
		{
			IVolumeMixer* mixer = (IVolumeMixer*)System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(IVolumeMixer));
			lock (sync)
			{
				mixer->id = ++lastId;
				callbacks[mixer->id] = callback;
			}
			return mixer;
		}

		public static void Release(IVolumeMixer* mixer)
		{
			lock (sync)
				callbacks.Remove(mixer->id);
			System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)mixer);
		}

		public Endpoint[] GetEndpoints(int type)
		{
			lock (sync)
				return endpoints.FindAll(e => e.Type == type).ToArray();
		}

		public bool GetVolume(string fullName, out float volume)
		{
			Endpoint endpoint = Find(fullName);
			volume = endpoint == null ? 0f : endpoint.Volume;
			return endpoint != null;
		}

		public bool SetVolume(string fullName, float volume)
		{
			Endpoint endpoint = Find(fullName);
			if (endpoint == null || volume < 0f || volume > 1f)
				return false;
			endpoint.Volume = volume;
			return true;
		}

		public bool IsSidetoneSupported()
		{
			return Sidetone() != null;
		}

		public bool GetSidetoneMute(out bool muted)
		{
			Endpoint endpoint = Sidetone();
			muted = endpoint != null && endpoint.SidetoneMuted;
			return endpoint != null;
		}

		public bool SetSidetoneMute(bool muted)
		{
			Endpoint endpoint = Sidetone();
			if (endpoint != null)
				endpoint.SidetoneMuted = muted;
			return endpoint != null;
		}

		public bool GetSidetoneVolume(out float volume)
		{
			Endpoint endpoint = Sidetone();
			volume = endpoint == null ? 0f : endpoint.SidetoneVolume;
			return endpoint != null;
		}

		public bool SetSidetoneVolume(float volume)
		{
			Endpoint endpoint = Sidetone();
			if (endpoint != null)
				endpoint.SidetoneVolume = volume;
			return endpoint != null;
		}

		// The host's part: a sound device is plugged in or pulled out.
		public static void Plug(Endpoint endpoint)
		{
			lock (sync)
				endpoints.Add(endpoint);
			Notify(endpoint.FullName, _AudioEventType.DeviceAdded);
		}

		public static void Pull(Endpoint endpoint)
		{
			lock (sync)
				endpoints.Remove(endpoint);
			Notify(endpoint.FullName, _AudioEventType.DeviceRemoved);
		}

		private static void Notify(string fullName, _AudioEventType eventType)
		{
			List<AudioDeviceEventCallback> targets;
			lock (sync)
				targets = new List<AudioDeviceEventCallback>(callbacks.Values);
			fixed (char* deviceId = fullName)
			{
				foreach (AudioDeviceEventCallback callback in targets)
					callback(deviceId, eventType);
			}
			ManagementEventWatcher.Raise("Win32_SoundDevice");
		}

		private static Endpoint Find(string fullName)
		{
			lock (sync)
				return endpoints.Find(e => e.FullName == fullName);
		}

		private static Endpoint Sidetone()
		{
			lock (sync)
				return endpoints.Find(e => e.HasSidetone);
		}
	}
}
