using System;

namespace MixerControl
{
	/// <summary>
	/// Exception type for reporting Mixer related errors.  Includes StudyAudioDevice in message.
	/// </summary>
	public class MixerExceptionWithDevice : Exception
	{
		/// <summary>
		/// The message becomes "message=device", for example "Set volume failed for
		/// StudyAudioDevice=Playback".
		/// </summary>
		public MixerExceptionWithDevice(String message, StudyAudioDevice device) :
			base(ToString(message, device))
		{
			this.device = device;
		}

		/// <summary>
		/// AudioDevice is left at the enum's default value here, which does not name a device that
		/// failed.
		/// </summary>
		public MixerExceptionWithDevice()
			: base()
		{
		}

		public StudyAudioDevice AudioDevice { get { return device; } }

		/// <summary>
		/// This is static because it must build the base message before the constructor body runs.
		/// </summary>
		private static String ToString(String message, StudyAudioDevice d)
		{
			return (message+"="+d.ToString());
		}

		private StudyAudioDevice device;
	}

	/// <summary>
	/// Exception type for reporting StudyAudioDevice devices without allocated audio devices.
	/// </summary>
	public class NoDeviceAssociatedException : MixerExceptionWithDevice
	{
		public NoDeviceAssociatedException(StudyAudioDevice device) : 
			base("No device associated with StudyAudioDevice", device)
		{
		}
	}

	/// <summary>
	/// Exception for reporting Set Volume failures.
	/// </summary>
	public class SetVolumeFailedException : MixerExceptionWithDevice
	{
		public SetVolumeFailedException(StudyAudioDevice device) : 
			base("Set volume failed for StudyAudioDevice", device)
		{
		}
	}

	/// <summary>
	/// Exception for reporting Get Volume failures.
	/// </summary>
	public class GetVolumeFailedException : MixerExceptionWithDevice
	{
		public GetVolumeFailedException(StudyAudioDevice device) : 
			base("Get volume failed for StudyAudioDevice", device)
		{
		}
	}

	/// <summary>
	/// Exception for reporting xml parse errors.
	/// </summary>
	public class XmlParseException: Exception
	{
		/// <summary>
		/// Storage.LoadSettings catches this and rethrows it as InvalidOperationException with the
		/// file path appended.
		/// </summary>
		public XmlParseException(string message) : 
			base(message)
		{
		}
	}
}
