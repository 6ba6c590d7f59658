/*
 * Plain data holders: SidetoneDevice carries mute and volume state, and AudioDevice describes a
 * system device whose equality and hash code depend only on FullName.
 */
using System;

namespace MixerControl
{
	public class SidetoneDevice
	{
		public SidetoneDevice()
		{
			this.IsMuted = false;
			this.Volume = 0f;
		}

		public bool IsMuted;
		public float Volume;
	}

	public class AudioDevice
	{
		public AudioDevice()
		{
			this.FullName = "";
			this.DeviceName = "";
			this.LineName = "";
			this.Type = DeviceType.Playback;
			this.IsDefault = false;
			this.HardwareId = "";
		}

		public string FullName;
		public string DeviceName;
		public string LineName;
		public DeviceType Type;
		public bool IsDefault;
		public string HardwareId;

		/// <summary>
		/// Equality is hash equality, so any two devices with a null or empty FullName both hash to
		/// 0 and count as equal.
		/// </summary>
		public override bool Equals(object other)
		{
			if (other != null)
				return other.GetHashCode() == GetHashCode();
			return false;
		}

		public override int GetHashCode()
		{
			if (FullName != null && !FullName.Equals(""))
				return FullName.GetHashCode();
			return 0;
		}

		public override string ToString()
		{
			if (FullName == null)
				return "";
			return FullName;
		}
	}
}
