/// The mixer settings are stored in the default mixer.xml file.
/// This class fills the map's with values from mixer.xml.

using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Globalization;
using Logger;
using MixerControl;

/// <summary>
/// Moves Mixer settings between the in-memory maps and an XML file laid out as Mixer &gt; Metadata,
/// Devices (role elements plus Sidetone) and Extras &gt; Property. Loading fills the dictionaries
/// the caller passes in, and saving writes them in the order the loader expects.
/// </summary>
internal class Storage
{
	private const string FILE_VERSION = "1.0";
	private const float DEFAULT_VOLUME = 0.5f;
	private const string CATEGORY = "MixerControl";

	/// <summary>
	/// A missing file rethrows FileNotFoundException unchanged. A missing Mixer or Devices node
	/// surfaces as InvalidOperationException naming the path. Parse errors such as FormatException
	/// pass through as they are. The dictionaries are not cleared, so loaded entries overwrite
	/// matching keys and leave the others in place.
	/// </summary>
	public static void LoadSettings(System.String loadPath,
							  Dictionary<int, AudioDevice> associations,
							  Dictionary<int, float> volumes,
							  SidetoneDevice sidetone,
							  Dictionary<string, float> extraValues)
	{	
		XmlReaderSettings settings = new XmlReaderSettings();
		settings.ConformanceLevel  = ConformanceLevel.Document;
		settings.IgnoreWhitespace = true;
		settings.IgnoreComments = true;

		XmlReader reader = null;
		try
		{
			reader = XmlReader.Create(loadPath, settings);
		}
		catch (FileNotFoundException)
		{
			throw;
		}

		try
		{
			// ReadToDescendant finds the first Mixer element at any depth, and ReadSubtree limits
			// processing to that element.
			if (reader.ReadToDescendant("Mixer")) 
				ProcessMixerNode(reader.ReadSubtree(), associations, volumes, sidetone, extraValues);
			else   
				throw new XmlParseException("Couldn't find Mixer root node");
		}
		catch (XmlParseException e)
		{
			throw new InvalidOperationException(e.Message+" from \""+loadPath+"\"");
		}
		finally 
		{
			reader.Close();
		}
	}

	// Methods for saving settings.

	public static void SaveSettings(System.String savePath,
							  Dictionary<int, AudioDevice> associations,
							  Dictionary<int, float> volumes,
							  SidetoneDevice sidetone,
							  Dictionary<string, float> extraValues)
	{
		// Because the loader moves forward with ReadToNextSibling, the element order written here
		// (Metadata, Devices, Extras, and within each device DeviceName, FullName, LineName, Type,
		// HardWareID, Volume) must be kept.
		XmlWriterSettings settings = new XmlWriterSettings();
		settings.Indent = true;
		using (XmlWriter writer = XmlWriter.Create(savePath, settings))
		{
			WriteXmlHeader(writer);
			writer.WriteStartElement("Devices");
			foreach (KeyValuePair<int, AudioDevice> association in associations)
			{
				AudioDevice audioDevice = association.Value;
				// The element name is the enum name of the role key, for example <Microphone>. The
				// loader recognises only Playback, Microphone, LineIn and Loopback, so other roles
				// are skipped when reading.
				writer.WriteStartElement(((StudyAudioDevice)association.Key).ToString());
				writer.WriteElementString("DeviceName", audioDevice.DeviceName);
				writer.WriteElementString("FullName", audioDevice.FullName);
				writer.WriteElementString("LineName", audioDevice.LineName);
				// Type is written as its integer value. Floats use the round-trip "R" format with
				// the invariant culture, so they reload exactly with '.' as the decimal separator
				// in any locale.
				writer.WriteElementString("Type", ((int)audioDevice.Type).ToString(CultureInfo.InvariantCulture));
				writer.WriteElementString("HardWareID", audioDevice.HardwareId);
				// Roles without a stored volume get no Volume element and load back without a
				// volume entry.
				if (volumes.ContainsKey(association.Key))
					writer.WriteElementString("Volume", volumes[association.Key].ToString("R", CultureInfo.InvariantCulture));
				writer.WriteEndElement();
			}
			// Sidetone is nested inside Devices because ProcessDevicesNode looks for it among the
			// role elements.
			writer.WriteStartElement("Sidetone");
			writer.WriteElementString("Muted", sidetone.IsMuted ? "1" : "0");
			writer.WriteElementString("Volume", sidetone.Volume.ToString("R", CultureInfo.InvariantCulture));
			writer.WriteEndElement();
			// Closes Devices; the Mixer element opened in WriteXmlHeader is closed by
			// WriteXmlFooter.
			writer.WriteEndElement();
			writer.WriteStartElement("Extras");
			foreach (KeyValuePair<string, float> extra in extraValues)
			{
				writer.WriteStartElement("Property");
				writer.WriteElementString("Key", extra.Key);
				writer.WriteElementString("Value", extra.Value.ToString("R", CultureInfo.InvariantCulture));
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			WriteXmlFooter(writer);
		}
	}

	private static void WriteXmlHeader(XmlWriter writer)
	{
		writer.WriteStartElement("Mixer");
		writer.WriteStartElement("Metadata");
		writer.WriteElementString("FileVersion", FILE_VERSION);
		writer.WriteEndElement();
	}

	private static void WriteXmlFooter(XmlWriter writer)
	{
		writer.WriteEndElement();
	}

	/// <summary>
	/// Metadata is optional and only produces warnings. Devices is required. Extras is read only
	/// after a Devices node has been found.
	/// </summary>
	private static void ProcessMixerNode(XmlReader reader, 
										 IDictionary<int, AudioDevice> associations,
										 IDictionary<int, float> volumes,
										 SidetoneDevice sidetone, 
										 IDictionary<string, float> extraValues)
	{
		try
		{
			if (reader.ReadToDescendant("Metadata"))
				ProcessMetadataNode(reader.ReadSubtree());
			if (reader.ReadToNextSibling("Devices"))
			{
				ProcessDevicesNode(reader.ReadSubtree(), associations, volumes, sidetone);
				if (reader.ReadToNextSibling("Extras"))
					ProcessExtrasNode(reader.ReadSubtree(), extraValues);
			}
			else
				throw new XmlParseException("Mixer xml devices node not found");
		} 
		finally 
		{
			reader.Close();
		}
	}
	
	/// <summary>
	/// Scans the Extras subtree and passes each Property element to its own subtree reader; any
	/// other node is ignored.
	/// </summary>
	private static void ProcessExtrasNode(XmlReader reader, IDictionary<string, float> extraValues)
	{
		try
		{
			while (reader.Read())
			{
				if (reader.LocalName.Equals("Property"))
					ReadExtraProperties(reader.ReadSubtree(), extraValues);
			}
		}
		finally
		{
			reader.Close();
		}
	}
	
	/// <summary>
	/// The version check never rejects a file; a mismatch, an empty value or a missing node only
	/// logs a warning.
	/// </summary>
	private static void ProcessMetadataNode(XmlReader reader)
	{
		try
		{
			if (reader.ReadToDescendant("FileVersion"))
			{
				// this is passive right now, just a sanity check to help when researching potential issues
				string fileVersion = reader.ReadString();
				if (fileVersion != null && !fileVersion.Equals(""))
				{
					if (!fileVersion.Equals(FILE_VERSION))
						TraceWarning(
							"Incorrect mixer file version. Required version: "+FILE_VERSION
							+". Detected version: "+fileVersion);
				}
				else
					TraceWarning("Mixer file version is empty");
			}
			else
				TraceWarning("Mixer file is missing version node");
		} 
		finally 
		{
			reader.Close();
		}
	}

	/// <summary>
	/// Role elements are matched by local name and unknown names are skipped. Each match is
	/// consumed through its own subtree, so its child elements are not seen again by this loop.
	/// </summary>
	private static void ProcessDevicesNode(XmlReader reader, 
										   IDictionary<int, AudioDevice> associations,
										   IDictionary<int, float> volumes, 
										   SidetoneDevice sidetone)
	{
		try
		{
			while (reader.Read())
			{
				if (reader.LocalName.Equals("Playback"))
					ReadDeviceProperties(reader.ReadSubtree(), associations, volumes, StudyAudioDevice.Playback);
				else if (reader.LocalName.Equals("Microphone"))
					ReadDeviceProperties(reader.ReadSubtree(), associations, volumes, StudyAudioDevice.Microphone);
				else if (reader.LocalName.Equals("LineIn"))
					ReadDeviceProperties(reader.ReadSubtree(), associations, volumes, StudyAudioDevice.LineIn);
				else if (reader.LocalName.Equals("Loopback"))
					ReadDeviceProperties(reader.ReadSubtree(), associations, volumes, StudyAudioDevice.Loopback);
				else if (reader.LocalName.Equals("Sidetone"))
					ReadSidetoneProperties(reader.ReadSubtree(), sidetone);
			}
		}
		finally
		{
			reader.Close();
		}
	}

	/// <summary>
	/// Fields are read in a fixed forward order. Once a sibling search fails, the reader has left
	/// the element's children, so the remaining fields keep their defaults; for example, if
	/// FullName came before DeviceName, FullName would stay "".
	/// </summary>
	private static void ReadDeviceProperties(XmlReader reader, 
											 IDictionary<int, AudioDevice> associations,
											 IDictionary<int, float> volumes, 
											 StudyAudioDevice study)
	{
		try
		{
			AudioDevice audioDevice = new AudioDevice();
			if (reader.ReadToDescendant("DeviceName"))
				audioDevice.DeviceName = reader.ReadString();
			if (reader.ReadToNextSibling("FullName"))
				audioDevice.FullName = reader.ReadString();
			if (reader.ReadToNextSibling("LineName"))
				audioDevice.LineName = reader.ReadString();
			// A missing Type falls back to Playback; non-numeric text makes int.Parse throw out of
			// LoadSettings.
			if (reader.ReadToNextSibling("Type"))
				audioDevice.Type = (DeviceType)int.Parse(reader.ReadString());
			else
				audioDevice.Type = DeviceType.Playback;
			// The device is stored before HardWareID and Volume are read. Later assignments still
			// appear through the same reference, and a failure in the Volume parse leaves the
			// association in place.
			associations[(int)study] = audioDevice;
			if (reader.ReadToNextSibling("HardWareID")) 
				audioDevice.HardwareId = reader.ReadString();
			// A role without a Volume element adds no volume entry.
			if (reader.ReadToNextSibling("Volume"))
			{
				float volume = DEFAULT_VOLUME;
				volume = float.Parse(reader.ReadString(), CultureInfo.InvariantCulture);
				volumes[(int)study] = volume;
			}
		}
		finally
		{
			reader.Close();
		}
	}

	/// <summary>
	/// A null sidetone is ignored. A missing Muted counts as muted and a missing Volume becomes 0.
	/// </summary>
	private static void ReadSidetoneProperties(XmlReader reader, SidetoneDevice sidetone)
	{
		if (sidetone == null)
			return;
		try
		{
			if (reader.ReadToDescendant("Muted"))
			{
				// Only the text "1" means muted: "0" or "2" unmute, and non-numeric text throws.
				sidetone.IsMuted = int.Parse(reader.ReadString()) == 1;
			}
			else
				sidetone.IsMuted = true;

			if (reader.ReadToNextSibling("Volume"))
				sidetone.Volume = float.Parse(reader.ReadString(), CultureInfo.InvariantCulture);
			else
				sidetone.Volume = 0;
		}
		finally
		{
			reader.Close();
		}
	}
	
	/// <summary>
	/// An entry is added only when both Key and Value are present; a Property with only a Key is
	/// skipped.
	/// </summary>
	private static void ReadExtraProperties(XmlReader reader, IDictionary<string, float> extraValues)
	{
		string key = null;
		float value;
		try
		{
			if(reader.ReadToDescendant("Key"))
			{
				key = reader.ReadString();
				if (reader.ReadToNextSibling("Value"))
				{
					value = float.Parse(reader.ReadString(), CultureInfo.InvariantCulture);
					// Add throws ArgumentException on a duplicate key, including a key that was
					// already in the dictionary before loading started.
					extraValues.Add(key, value);
				}
			}
		}
		finally
		{
			reader.Close();
		}
	}
	
	/// <summary>
	/// Every storage warning goes to the logger with a MixerStorage prefix under the shared
	/// category.
	/// </summary>
	private static void TraceWarning(String message)
	{
		LoggerClient.Log.LogWarning(CATEGORY, "MixerStorage WARNING: " + message);
	}
}
