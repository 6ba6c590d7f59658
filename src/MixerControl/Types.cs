namespace MixerControl
{
	/// <summary>
	/// The roles of audio devices in a study.
	/// </summary>
	public enum StudyAudioDevice
	{
		Microphone,
		Playback,
		LineIn,
		Loopback
	}

	public enum DeviceType
	{
		/// <summary>
		/// Cast to int for the native mixer's GetEndpoints, so keep 0 and 1.
		/// </summary>
		Playback = 0,
		Capture = 1
	}
}
