/*
 * Save/load configuration asset holding folder names, file extension, metadata tag and metadata
 * key names, compression and checksum switches. LoadFile splits a relative name into a subfolder,
 * stored in SaveDirectoryName, and a bare file name. The save commands read these fields to build
 * paths. GetFormattedElapsedTime keeps a static last reading so that each call also reports the
 * time since the previous call.
 */
using System;
using System.Diagnostics;
using PC;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace IXRANEX
{
	[CreateAssetMenu(fileName = "VMSaveLoadSettings",menuName = "IXRANEX/Saveload Settings")]
	public class VMSaveLoadSettings : VMScriptableObject
	{
		
		private string _LoadFile = "save";

		public string SaveDirectoryName;

		public string RelativePathLoadFile { get; private set; }

		public string LoadFile
		{
			get
			{
				return _LoadFile;
			}
			set
			{
				// RelativePathLoadFile keeps the full name, including any subfolder.
				RelativePathLoadFile = value;
				if (!value.IsNullOrEmpty())
				{
					// "a\b\save" gives SaveDirectoryName "PCiv\a\b" and LoadFile "save", while a
					// name without a backslash resets the folder to the default.
					var slashIndex = value.LastIndexOf('\\');
					if (slashIndex >= 0)
					{
						SaveDirectoryName = $"{DefaultSaveDirectoryName}\\{value.Substring(0, slashIndex)}";
						_LoadFile = value.Substring(slashIndex + 1);
						return;
					}
				}
				_LoadFile = value;
				SaveDirectoryName = DefaultSaveDirectoryName;
			}
		}

		public string MetaTag = "META";
		public bool SaveMeta = true;
		public string SaveFileExtension = ".sav";
		public string DefaultSaveDirectoryName = "PCiv";
		public string DefaultSaveSubfolderName = "Saves";
		public string MetaKeyGameID = "GameID";
		public string MetaKeyAutosave = "Autosave";
		public string MetaKeyQuicksave = "QuickSave";
		public string MetaKeyCreationDate = "CreationDate";
		public string MetaKeyTerrainScene = "TerrainScene";
		public string MetaKeyLevelGeneratorRulesetID = "LevelGeneratorRulesetID";
		public string MetaKeyLevelGeneratorSeed = "LevelGeneratorSeed";
		public string MetaKeyLevelGeneratorMapSquares = "LevelGeneratorMapSquares";
		public string MetaKeyMapScreenshot = "MapScreenshot";
		public string Mods = "Mods";
		public string QuantityChecksum = "QuantityChecksum";
		public string TotalChecksum = "TotalChecksum";
		public string Checksum = "Checksum";
		public string CreatedFromRevisionNumber = "CreatedFromRevisionNumber";
		public string RevisionNumber = "RevisionNumber";
		public string CurrentGameplayBounds = "CurrentGameplayBounds";
		
		public bool Compress = true;
		
		public bool VerifySaveLoadChecksum = true;

		public static TimeSpan LastElapsedMilliseconds;

		/// <summary>
		/// Resets static state when Unity starts the game, so a run never starts from a previous
		/// run's reading.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStaticFieldsOnGameStart()
		{
			LastElapsedMilliseconds = default;
		}
		
		public static string GetFormattedElapsedTime(Stopwatch stopwatch)
		{
			if (stopwatch == null)
			{
				return "unknown";
			}
			var ts = stopwatch.Elapsed;

			// Format the TimeSpan value.
			var elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
											ts.Hours, ts.Minutes, ts.Seconds,
											ts.Milliseconds / 10);

			// Readings of 1.50 s and then 2.25 s give "00:00:02.25 -> difference: 00:00:00.75".
			var delta = ts.Subtract(LastElapsedMilliseconds);
			var difference = "difference: " + string.Format("{0:00}:{1:00}:{2:00}.{3:00}",
														delta.Hours, delta.Minutes, delta.Seconds,
														delta.Milliseconds / 10);


			var result = elapsedTime + " -> " + difference;

			LastElapsedMilliseconds = ts;

			return result;
		}
		
		private void ConvertToDecompressedData(string fileName)
		{
			ConvertSave(fileName, false);
		}

		private void ConvertToCompressedData(string fileName)
		{
			ConvertSave(fileName, true);
		}

		/// <summary>
		/// Loads the full save, then rewrites it under the same name with Compress temporarily set
		/// to the requested value, and restores the previous setting afterwards.
		/// </summary>
		private void ConvertSave(string fileName, bool compress)
		{
			LoadFile = fileName;

			var saveData = VMGameSaveCommand.GetSerializedDataFromFile(this, LoadFile, false);

			var previousValue = Compress;
			Compress = compress;
			VMGameSaveCommand.SaveFile(this, saveData, LoadFile, SaveFileExtension);
			Compress = previousValue;
		}
	}
}
