/*
 * Reads only the metadata block of a save file and deserializes it from JSON. A missing file or an
 * absent metadata block returns null.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace IXRANEX
{
	public class VMReadMetaCommand : VMSaveLoadCommandAbstract
	{
		public VMSerializationSaveDataMeta Run(String filename)
		{
			// A name given with the extension is stripped so the extension is not doubled when the
			// path is built.
			if (filename.EndsWith(Settings.SaveFileExtension))
			{
				filename = filename.Replace(Settings.SaveFileExtension, "");
			}
			// The LoadFile setter may also move SaveDirectoryName into a subfolder, so it must run
			// before GetSaveDirectory.
			Settings.LoadFile = filename;

			string path = GetSaveDirectory(Settings);
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
			
			
			// onlyMeta=true stops reading after the metadata, so the larger save payload is never
			// decompressed here.
			VMSerializedData savedData = GetSerializedDataFromFile(Settings, Settings.LoadFile, true);
			VMSerializationSaveDataMeta metaData = null;
			if (!string.IsNullOrEmpty(savedData.MetaData))
			{
				metaData = JsonConvert.DeserializeObject<VMSerializationSaveDataMeta>(savedData.MetaData);
			}

			return metaData;
		}
	}
}
