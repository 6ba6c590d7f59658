using System;

namespace MixerControl
{
	/// <summary>
	/// Event representing a change in the sidetone volume or mute states.
	/// </summary>
	public class SidetoneChangedEventArgs : EventArgs
	{
		/// <summary>
		/// The constructor stores all three values as given, so Volume and IsMuted arrive even when
		/// IsSidetoneSupported is false.
		/// </summary>
		public SidetoneChangedEventArgs(bool isSidetoneSupported, float volume, bool isMuted)
		{
			this.IsSidetoneSupported = isSidetoneSupported;
			this.Volume = volume;
			this.IsMuted = isMuted;
		}

		public bool IsSidetoneSupported;
		public float Volume;
		public bool IsMuted;
	}

	/// <summary>
	/// Event indicating volume device changed.
	/// </summary>
	public class VolumeChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Device names the study role whose level changed, not a physical audio device.
		/// </summary>
		public VolumeChangedEventArgs(StudyAudioDevice device, float volume)
		{
			this.Device = device;
			this.Volume = volume;
		}

		public StudyAudioDevice Device;
		public float Volume;
	}

	/// <summary>
	/// Event indicating that a stored value changed.
	/// </summary>
	public class ValueChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Raised by SetStorageValue only after Value has been stored under Name.
		/// </summary>
		public ValueChangedEventArgs(string name, float value)
		{
			this.Name = name;
			this.Value = value;
		}
		public String Name;
		public float Value;
	}
}
