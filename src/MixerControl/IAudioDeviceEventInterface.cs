/*
 * Gives subclasses such as Mixer an empty virtual audio device event callback to override.
 */
namespace MixerControl
{
	public class IAudioDeviceEventInterface
	{
		public IAudioDeviceEventInterface()
		{
		}

		// COM callback
		public virtual unsafe void OnAudioDeviceEvent(char* pwstrDeviceId, _AudioEventType eventType)
		{
		}
	}
}
