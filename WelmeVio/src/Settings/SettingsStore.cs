using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace WelmeVio.Settings
{
	/// <summary>
	/// The data folder (WELMEVIO_DATA, by default WelmeVio under the common application data
	/// folder): one file per settings key under settings/, written whole on every save.
	/// </summary>
	public static class SettingsStore
	{
		public static string Folder
		{
			get
			{
				// An unset or empty variable gives the default folder.
				string folder = Environment.GetEnvironmentVariable("WELMEVIO_DATA");
				if (string.IsNullOrEmpty(folder))
					folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelmeVio");
				return folder;
			}
		}

		private static string FileFor(string key)
		{
			// The key is used as the file name unchanged, plus ".bin".
			return Path.Combine(Path.Combine(Folder, "settings"), key + ".bin");
		}

		public static byte[] Read(string key)
		{
			string file = FileFor(key);
			return File.Exists(file) ? File.ReadAllBytes(file) : null;
		}

		public static void Write(string key, byte[] data)
		{
			string file = FileFor(key);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			// Written to ".new" first, so a failed write leaves the previous file in place.
			File.WriteAllBytes(file + ".new", data);
			// File.Move refuses an existing target, so the old file is removed first.
			if (File.Exists(file))
				File.Delete(file);
			File.Move(file + ".new", file);
		}

		public static void Delete(string key)
		{
			// Deleting a key with no file does nothing, since File.Delete ignores a missing file.
			File.Delete(FileFor(key));
		}

		/// <summary>The keys stored that start with <c>prefix</c>.</summary>
		public static List<string> Keys(string prefix)
		{
			List<string> keys = new List<string>();
			string folder = Path.Combine(Folder, "settings");
			if (Directory.Exists(folder))
			{
				// The prefix becomes part of a wildcard pattern. Keys come back without ".bin".
				foreach (string file in Directory.GetFiles(folder, prefix + "*.bin"))
					keys.Add(Path.GetFileNameWithoutExtension(file));
			}
			return keys;
		}

		/// <summary>
		/// Every object in the graph must be [Serializable], or serialization throws.
		/// </summary>
		public static byte[] Serialize(object value)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				new BinaryFormatter().Serialize(stream, value);
				return stream.ToArray();
			}
		}

		public static object Deserialize(byte[] data)
		{
			using (MemoryStream stream = new MemoryStream(data))
			{
				return new BinaryFormatter().Deserialize(stream);
			}
		}
	}
}
