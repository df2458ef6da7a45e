/*
 * Shared base for save/load commands, covering the save folder location, compression and the file
 * layout. A save file is the MetaTag text, then the decimal byte length of the metadata, then '!',
 * then that many gzip bytes of metadata, then gzip save data to the end of the file.
 * GetSerializedDataFromFile parses this layout, and GetSaveLoadChecksum hashes the compressed save
 * bytes into the static CurrentChecksum. Settings is injected and mutated by several members,
 * because its LoadFile setter also rewrites SaveDirectoryName, and ListSaves resets it to the
 * default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zenject;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Debug = UnityEngine.Debug;
using System.IO.Compression;

using UnityEngine;
using Steamworks;

namespace IXRANEX
{
	public abstract class VMSaveLoadCommandAbstract : VMSerializableScriptableObject
	{
		[InjectOptional]
		protected VMSerializationAssetDatabase AssetDatabase = null;
		[InjectOptional]
		protected ISerializableRootsProvider RootsProvider = null;

		[Inject]
		public VMSaveLoadSettings Settings { get; protected set; }

		private const string SaveLoadKey = "SAVE_LOAD_KEY_PLACEHOLDER";
		private static readonly byte[] GZipHeaderBytes = { 0x1f, 0x8b };
		/// <summary>
		/// Hash of the key string, computed once and then kept for every later checksum.
		/// </summary>
		protected static List<byte> SaveLoadKeyData = null;
		/// <summary>
		/// Set by GetSerializedDataFromFile on each full load, from the still-compressed save
		/// bytes.
		/// </summary>
		protected static String CurrentChecksum;

		[JsonIgnoreSerialization]
		public class VMSerializedData
		{
			public string MetaData;
			public string SaveData;

			public void Dispose()
			{
				MetaData = null;
				SaveData = null;
			}
		}
		
		/// <summary>
		/// Caps pool worker threads at the processor count, while keeping the current
		/// completion-port maximum.
		/// </summary>
		protected void SetThreads(out int workerThreads)
		{
			ThreadPool.GetMaxThreads(out _, out var maxCompletionPortThreads);
			
			workerThreads = Environment.ProcessorCount;
			ThreadPool.SetMaxThreads(workerThreads,maxCompletionPortThreads);
		}
		
		public static string GetSaveDirectory(VMSaveLoadSettings settings)
		{
			string homeDir;
			// On Android the parent of persistentDataPath is used: "/a/b/files" becomes "/a/b",
			// then SaveDirectoryName is appended.
			if (Application.platform == RuntimePlatform.Android)
			{
				homeDir = Application.persistentDataPath;
				homeDir = homeDir.Substring(0, homeDir.LastIndexOf('/'));
				return Path.Combine(homeDir, settings.SaveDirectoryName);
			}
			
			// Without a documents folder (a bare Linux account) the saves stay in the game's own data folder.
			string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
			homeDir = Path.Combine(string.IsNullOrEmpty(documents) ? Application.persistentDataPath : documents, settings.SaveDirectoryName);
			// With a valid Steam client each Steam account gets its own folder named by its id;
			// otherwise DefaultSaveSubfolderName is used.
			if (SteamClient.IsValid)
			{
				return Path.Combine(homeDir, SteamClient.SteamId.ToString());
			}
			return Path.Combine(homeDir, settings.DefaultSaveSubfolderName);
		}

		public static byte[] ChangeToBytes(VMSaveLoadSettings settings,string sourceString)
		{
			if (!settings.Compress)
			{
				// GetBytes does not add the byte-order mark, so the output is plain UTF-8 bytes.
				UTF8Encoding encoding = new UTF8Encoding(true);
				return encoding.GetBytes(sourceString);
			}
			else
			{
				return Compress(sourceString);
			}
		}



		public static byte[] Compress(string sourceString)
		{
			using (MemoryStream movieStream = new MemoryStream(Encoding.UTF8.GetBytes(sourceString)))
			{
				using (MemoryStream outputStream = new MemoryStream())
				{
					// The gzip stream must be disposed before ToArray so its final block is
					// flushed into outputStream.
					using (GZipStream compressStream = new GZipStream(outputStream, CompressionMode.Compress))
					{
						movieStream.CopyTo(compressStream);
					}

					return outputStream.ToArray();
				}
			}
		}

		public static string Decompress(byte[] bytes)
		{
			try
			{
				using (MemoryStream movieStream = new MemoryStream(bytes))
				{
					using (MemoryStream outputStream = new MemoryStream())
					{
						using (GZipStream decompressStream = new GZipStream(movieStream, CompressionMode.Decompress))
						{
							decompressStream.CopyTo(outputStream);
						}

						return Encoding.UTF8.GetString(outputStream.ToArray());
					}
				}
			}
			catch (System.Exception e)
			{
				Console.WriteLine(e);
				return null;
			}
		}

		protected static void GenerateSaveLoadKeyData(MD5 md5)
		{
			if (SaveLoadKeyData != null)
			{
				return;
			}
			UTF8Encoding encoding = new UTF8Encoding(true);
			SaveLoadKeyData = md5.ComputeHash(encoding.GetBytes(SaveLoadKey)).ToList();
		}

		protected static string GetSaveLoadChecksum(byte[] dataBytes)
		{
			using (var md5 = MD5.Create())
			{
				// Checksum is MD5(MD5(data) with the key hash inserted at index 16/3 = 5),
				// rendered as 32 lowercase hex characters.
				var hashBytes = md5.ComputeHash(dataBytes).ToList();
				GenerateSaveLoadKeyData(md5);

				hashBytes.InsertRange(hashBytes.Count / 3, SaveLoadKeyData);
				var checksum = md5.ComputeHash(hashBytes.ToArray());

				var sb = new StringBuilder();
				foreach (var b in checksum)
				{
					sb.Append(b.ToString("x2"));
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Returns false, not throwing, when the save folder itself does not exist.
		/// </summary>
		public static bool IsFileExist(VMSaveLoadSettings settings, String fileName)
		{
			string savePath = GetSaveDirectory(settings);
			if (!Directory.Exists(savePath))
			{
				return false;
			}
			
			
			return File.Exists(savePath+"/"+fileName+settings.SaveFileExtension);

		}

		public static VMSerializedData GetSerializedDataFromFile(VMSaveLoadSettings settings, String filename, bool onlyMeta)
		{
			// When the file does not exist, both fields stay null.
			VMSerializedData result = new VMSerializedData();
			
			if (IsFileExist(settings, filename))
			{
				string path = GetSaveDirectory(settings) + "/" + filename + settings.SaveFileExtension;
				UTF8Encoding encoding = new UTF8Encoding(true);
				using (StreamReader sr = new StreamReader(path,encoding))
				{
					char[] metaTag = new char[settings.MetaTag.Length];
					// The first MetaTag.Length characters decide the format; a file without the
					// tag is taken as plain-text save data.
					sr.Read(metaTag,0,metaTag.Length);
					if (settings.MetaTag.Equals(new String(metaTag)))
					{
						StringBuilder stringBuilder = new StringBuilder();
						// Collects the decimal metadata length up to '!'; for "META123!" this
						// gives "123".
						while (sr.Peek() >= 0)
						{
							char character = Convert.ToChar(sr.Read());
							if (character == '!')
							{
								break;
							}
							stringBuilder.Append(character);
						}

						// The reader buffers ahead, so the base stream is repositioned by the
						// header's encoded byte length, 8 for "META123!", before raw bytes are
						// read.
						var skipBytes = encoding.GetBytes(settings.MetaTag + stringBuilder +"!").Length;
						sr.BaseStream.Seek(skipBytes, SeekOrigin.Begin);

						// A non-numeric length makes Int32.Parse throw.
						byte[] buffer = new byte[Int32.Parse(stringBuilder.ToString())];
						sr.BaseStream.Read(buffer, 0, buffer.Length);
						
						result.MetaData = VMSaveLoadCommandAbstract.Decompress(buffer);
						if (!onlyMeta)
						{
							// The save payload is all remaining bytes after the metadata block.
							buffer = new byte[sr.BaseStream.Length-sr.BaseStream.Position];
							sr.BaseStream.Read(buffer, 0, buffer.Length);

							result.SaveData = VMSaveLoadCommandAbstract.Decompress(buffer);
							CurrentChecksum = VMSaveLoadCommandAbstract.GetSaveLoadChecksum(buffer);
						}
					}
					else if (!onlyMeta)
					{
						result.SaveData = File.ReadAllText(path);
					}

					sr.Close();
				}
			}

			return result;
		}

		public IEnumerable<string> ListSaves(string subfolder = null, bool orderByNewest = false )
		{
		    // Clears any subfolder that an earlier LoadFile assignment put into SaveDirectoryName.
		    Settings.SaveDirectoryName = Settings.DefaultSaveDirectoryName;
            string path = GetSaveDirectory(Settings);
			if (!subfolder.IsNullOrEmpty())
			{
				path = $"{path}\\{subfolder}";
			}
            if (!Directory.Exists(path))
            {
			    return new List<string>();
            }

			string[] files = null;
			
			// Search is recursive, so saves in subfolders are listed too.
			var searchPattern = $"*{Settings.SaveFileExtension}";
			if (orderByNewest)
			{
				files = new DirectoryInfo(path)
					.GetFiles(searchPattern, SearchOption.AllDirectories)
					.OrderByDescending(p => p.LastWriteTime)
					.Select(p => p.FullName)
					.ToArray();
			}
			else
			{
				files = Directory.GetFiles( path, searchPattern, SearchOption.AllDirectories );
			}

			// A save still being written ("<name>@tmp") is no save yet.
			return files.Where(p => !Path.GetFileNameWithoutExtension(p).EndsWith("@tmp")).Select(p =>
			{
				// Yields names relative to the search root: for root "X" and file "X\a\b.sav",
				// "\a" becomes "a\", and the result is "a\b".
				string subfolderName = Path.GetDirectoryName(p).Remove(0, path.Length);
				if (!subfolderName.IsNullOrEmpty())
				{
					if (subfolderName.StartsWith("\\"))
					{
						subfolderName = subfolderName.Substring(1);
					}

					subfolderName += "\\";
				}

				return subfolderName + Path.GetFileNameWithoutExtension(p);
			});
		}

		public void RenameSave(string oldSaveName, string newSaveName)
		{
			string path = GetSaveDirectory(Settings) + Path.DirectorySeparatorChar;
			var oldName = path + oldSaveName + Settings.SaveFileExtension;
			var newName = path + newSaveName + Settings.SaveFileExtension;
			RenameFile(oldName, newName);
		}

	    public void RemoveSave(string saveName)
		{
			// Passing "sub\name" here also points SaveDirectoryName at that subfolder before the
			// path is built.
			Settings.LoadFile = saveName;
			string path = GetSaveDirectory(Settings) + Path.DirectorySeparatorChar;
			DeleteFile(path + Settings.LoadFile + Settings.SaveFileExtension);
        }

		protected static FileStream CreateFile(string filePath)
		{
			Debug.Log($"Create file: [{filePath}]");
			return File.Create(filePath);
		}
		
		protected static void DeleteFile(string filePath)
		{
			Debug.Log($"Delete file: [{filePath}]");
			File.Delete(filePath);
		}
		
		/// <summary>
		/// If the move throws, the file is copied over the target instead, so the old file is then
		/// left in place.
		/// </summary>
		protected static void RenameFile(string oldFilePath, string newFilePath)
		{
			Debug.Log($"Rename file: [{oldFilePath}] to [{newFilePath}]");
			try
			{
				File.Move(oldFilePath, newFilePath);
			}
			catch (System.Exception e)
			{
				Debug.LogError(e);
				try
				{
					// The overwrite flag allows the copy to replace an existing target.
					File.Copy(oldFilePath, newFilePath, true);
				}
				catch (System.Exception ee)
				{
					Debug.LogError(ee);
				}
			}
		}
	}
}
