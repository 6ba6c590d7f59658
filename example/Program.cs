/*
 * Runs the mixer end to end against the in-memory host. It plugs a default Realtek speaker and
 * microphone, then builds a Mixer over the folder given as the first argument or over a new
 * temporary one. It associates the defaults, sets and reads volumes, and saves mixer.xml and
 * prints it. Finally it plugs a USB headset and prints the associations, sidetone support and the
 * exported association order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CMC;
using MixerControl;

namespace Example
{
	/// <summary>
	/// A client of MixerControl on the stand-ins: the host's part on the CMC stand-in, the client's part on Mixer.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			// LoggerClient reports only through Trace, so without this listener its errors and
			// audio event messages would not be seen.
			Trace.Listeners.Add(new ConsoleTraceListener());
			String folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);

			// host: the machine's sound devices
			IVolumeMixer.Plug(new Endpoint { FullName = "Speakers (Realtek)", DeviceName = "Realtek", Type = 0, IsDefault = true });
			IVolumeMixer.Plug(new Endpoint { FullName = "Microphone (Realtek)", DeviceName = "Realtek", Type = 1, IsDefault = true });

			using (Mixer mixer = new Mixer(folder))
			{
				mixer.SetDefaultAssociations();
				PrintAssociations(mixer);

				mixer.SetVolume(StudyAudioDevice.Playback, 0.8f);
				mixer.SetVolume(StudyAudioDevice.Microphone, 0.5f);
				Console.WriteLine("Playback volume: " + mixer.GetVolume(StudyAudioDevice.Playback));
				Console.WriteLine("Microphone volume: " + mixer.GetVolume(StudyAudioDevice.Microphone));
				try
				{
					// LineIn gets no association from SetDefaultAssociations here, so this throws
					// NoDeviceAssociatedException and the catch prints its message.
					mixer.SetVolume(StudyAudioDevice.LineIn, 0.5f);
				}
				catch (NoDeviceAssociatedException e)
				{
					Console.WriteLine("LineIn: " + e.Message);
				}

				mixer.SetStorageValue("MicrophoneGain", 1.5f);
				mixer.SaveConfiguration();
				Console.WriteLine(File.ReadAllText(Path.Combine(folder, "mixer.xml")));

				ManualResetEvent audioEvent = new ManualResetEvent(false);
				mixer.DeviceAssociationsChanged += (sender, e) => Console.WriteLine("Device associations changed");
				mixer.AudioDeviceEventOccured += (sender, e) => audioEvent.Set();
				mixer.StartReceivingSoundDeviceEvents();

				// host: a USB headset is plugged in
				IVolumeMixer.Plug(new Endpoint { FullName = "Headset Speakers (USB)", DeviceName = "USB Headset", Type = 0 });
				IVolumeMixer.Plug(new Endpoint { FullName = "Headset Microphone (USB)", DeviceName = "USB Headset", Type = 1, HasSidetone = true });
				// The result of WaitOne is ignored: after 5000 ms without a signal the prints
				// below run anyway.
				audioEvent.WaitOne(5000);

				PrintAssociations(mixer);
				Console.WriteLine("Sidetone supported: " + mixer.IsSidetoneSupported);
				Console.WriteLine("Device associations:");
				Console.WriteLine(mixer.ExportDeviceAssociations());
			}
		}

		private static void PrintAssociations(Mixer mixer)
		{
			foreach (StudyAudioDevice study in Enum.GetValues(typeof(StudyAudioDevice)))
				Console.WriteLine(study + ": " + ((object)mixer.GetAssociatedDevice(study) ?? "none"));
		}
	}
}
