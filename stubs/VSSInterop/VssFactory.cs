// Stand-in for the Volume Shadow Copy service behind the WelmeVio.VSSInterop wrapper, which does
// not exist off Windows. It works on plain files in the stand-ins' state folder (StandInState):
//   vss/writers.txt    one writer a line: name <TAB> writer id <TAB> instance id <TAB> state
//   vss/diffareas.txt  one diff area a line: volume <TAB> diff area volume <TAB> used <TAB> allocated <TAB> maximum
//   vss/snapshots/<id> one folder a snapshot, its file "volume" naming the volume it was taken of
// A snapshot made by CreateSnapshot is a point-in-time copy of the folder asked for (not of the
// whole volume), under the snapshot's root/ at its path on the volume.
using System;
using System.Collections.Generic;
using System.IO;
using WelmeVio.Stubs;

namespace WelmeVio.VSSInterop
{
	public static class VssFactory
	{
		internal static string StateFolder
		{
			get { return System.IO.Path.Combine(StandInState.Folder, "vss"); }
		}

		internal static List<string[]> ReadTable(string name)
		{
			List<string[]> rows = new List<string[]>();
			string file = System.IO.Path.Combine(StateFolder, name);
			if (File.Exists(file))
			{
				foreach (string line in File.ReadAllLines(file))
				{
					if (line.Trim().Length > 0)
						rows.Add(line.Split('\t'));
				}
			}
			return rows;
		}

		public static class VssApplicationSupport
		{
			public static WriterMetadataCollection MetadataCollection
			{
				get { return new WriterMetadataCollection(ReadTable("writers.txt")); }
			}
		}

		public static class SnapshotMgmt
		{
			public static IVssSnapshotMgmt Create()
			{
				return new VssSnapshotMgmt();
			}
		}

		public static IVssQuery CreateForQuery()
		{
			return new VssQuery();
		}

		/// <summary>Takes a snapshot of the volume that holds <c>path</c>; disposing it releases it.</summary>
		public static VssSnapshot CreateSnapshot(string path)
		{
			string full = System.IO.Path.GetFullPath(path);
			return new VssSnapshot(System.IO.Path.GetPathRoot(full), full);
		}
	}

	public class WriterMetadataCollection
	{
		private List<string[]> writers;

		internal WriterMetadataCollection(List<string[]> writers)
		{
			this.writers = writers;
		}

		public string PrettyPrint()
		{
			List<string> blocks = new List<string>();
			foreach (string[] w in writers)
			{
				blocks.Add(string.Format("Writer name: {0}{4}Writer id: {1}{4}Instance id: {2}{4}State: {3}{4}",
					w[0], w.Length > 1 ? w[1] : "", w.Length > 2 ? w[2] : "", w.Length > 3 ? w[3] : "", Environment.NewLine));
			}
			return string.Join(Environment.NewLine, blocks.ToArray());
		}
	}

	public interface IVssSnapshotMgmt : IDisposable
	{
		IEnumerable<IVssDiffAreaProperties> QueryDiffAreasOnVolume(string volumeName);
	}

	public interface IVssDiffAreaProperties
	{
		string VolumeName { get; }
		string DiffAreaVolumeName { get; }
		long UsedDiffSpace { get; }
		long AllocatedDiffSpace { get; }
		long MaximumDiffSpace { get; }
	}

	internal class VssSnapshotMgmt : IVssSnapshotMgmt
	{
		public IEnumerable<IVssDiffAreaProperties> QueryDiffAreasOnVolume(string volumeName)
		{
			List<IVssDiffAreaProperties> areas = new List<IVssDiffAreaProperties>();
			foreach (string[] row in VssFactory.ReadTable("diffareas.txt"))
			{
				if (string.Equals(row[0], volumeName, StringComparison.OrdinalIgnoreCase))
					areas.Add(new VssDiffAreaProperties(row));
			}
			return areas;
		}

		public void Dispose()
		{
		}
	}

	internal class VssDiffAreaProperties : IVssDiffAreaProperties
	{
		private string[] row;

		internal VssDiffAreaProperties(string[] row)
		{
			this.row = row;
		}

		public string VolumeName { get { return row[0]; } }
		public string DiffAreaVolumeName { get { return row[1]; } }
		public long UsedDiffSpace { get { return long.Parse(row[2]); } }
		public long AllocatedDiffSpace { get { return long.Parse(row[3]); } }
		public long MaximumDiffSpace { get { return long.Parse(row[4]); } }
	}

	/// <summary>A snapshot of one volume, kept as a folder in the state folder until disposed.</summary>
	public class VssSnapshot : IDisposable
	{
		private string folder;
		private string volumeName;

		internal VssSnapshot(string volumeName, string path)
		{
			this.volumeName = volumeName;
			string snapshots = System.IO.Path.Combine(VssFactory.StateFolder, "snapshots");
			folder = System.IO.Path.Combine(snapshots, Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			File.WriteAllText(System.IO.Path.Combine(folder, "volume"), volumeName);
			CopyTree(path, System.IO.Path.Combine(SnapshotDeviceObject, path.Substring(volumeName.Length)), System.IO.Path.GetFullPath(snapshots));
		}

		/// <summary>Copies the folder with its files' times, leaving out the snapshots' own folder.</summary>
		private static void CopyTree(string from, string to, string skip)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
			{
				string copy = System.IO.Path.Combine(to, System.IO.Path.GetFileName(file));
				File.Copy(file, copy);
				File.SetLastWriteTimeUtc(copy, File.GetLastWriteTimeUtc(file));
			}
			foreach (string directory in Directory.GetDirectories(from))
			{
				if (directory != skip)
					CopyTree(directory, System.IO.Path.Combine(to, System.IO.Path.GetFileName(directory)), skip);
			}
		}

		public string VolumeName
		{
			get { return volumeName; }
		}

		/// <summary>The root that the snapshot's files are read from.</summary>
		public string SnapshotDeviceObject
		{
			get { return System.IO.Path.Combine(folder, "root"); }
		}

		public void Dispose()
		{
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}
	}
}
