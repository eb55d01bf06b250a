// The NTFS archive attribute. On Windows this reads and clears the real attribute. Mono drops
// FileAttributes.Archive, so elsewhere this stand-in keeps, in archive-cleared.txt in the
// stand-ins' state folder, a stamp (last write time and length) for each file whose bit was
// cleared: a file with no stamp, or written since (time or length differ), has the bit set, as a
// new or rewritten file has on Windows.
using System;
using System.Collections.Generic;
using System.IO;
using WelmeVio.Stubs;

namespace WelmeVio.Replicator
{
	public static class ArchiveBit
	{
		private static bool OnWindows
		{
			get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
		}

		private static string StampFile
		{
			get { return Path.Combine(StandInState.Folder, "archive-cleared.txt"); }
		}

		private static string Stamp(string file)
		{
			FileInfo info = new FileInfo(file);
			return info.LastWriteTimeUtc.Ticks + "\t" + info.Length;
		}

		private static Dictionary<string, string> ReadStamps()
		{
			Dictionary<string, string> stamps = new Dictionary<string, string>();
			if (File.Exists(StampFile))
			{
				foreach (string line in File.ReadAllLines(StampFile))
				{
					int tab = line.IndexOf('\t');
					if (tab > 0)
						stamps[line.Substring(0, tab)] = line.Substring(tab + 1);
				}
			}
			return stamps;
		}

		public static bool IsSet(string file)
		{
			if (OnWindows)
				return (File.GetAttributes(file) & FileAttributes.Archive) != 0;
			string stamp;
			return !ReadStamps().TryGetValue(Path.GetFullPath(file), out stamp) || stamp != Stamp(file);
		}

		public static void Clear(string file)
		{
			if (OnWindows)
			{
				File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.Archive);
				return;
			}
			Dictionary<string, string> stamps = ReadStamps();
			stamps[Path.GetFullPath(file)] = Stamp(file);
			List<string> lines = new List<string>();
			foreach (KeyValuePair<string, string> pair in stamps)
				lines.Add(pair.Key + "\t" + pair.Value);
			Directory.CreateDirectory(StandInState.Folder);
			File.WriteAllLines(StampFile, lines.ToArray());
		}
	}
}
