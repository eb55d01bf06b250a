// Stand-in for the snapshot side of the Volume Shadow Copy service. A snapshot is a folder
// vss/snapshots/<snapshot id>/ in the stand-ins' state folder, holding:
//   root/      the files of the volume as they were
//   volume     the volume it was taken of (e.g. "C:\")
//   created    its creation time (ISO 8601, UTC)
//   machine    the machine it was taken on
//   attributes its VssVolumeSnapshotAttributes (a number); 0 when missing
//   number     N of its device name \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy<N>; given when missing
// The device name is an entry in the working directory linked to root/, as drive letters are.
// Exposing it at a folder links that folder to root/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using WelmeVio.IO;

namespace WelmeVio.VSSInterop
{
	[Flags]
	public enum VssVolumeSnapshotAttributes
	{
		Persistent = 0x1,
		NoAutoRecovery = 0x2,
		ClientAccessible = 0x4
	}

	public enum ExposureType
	{
		DriveLetter,
		Path
	}

	public interface IVssSnapshotProperties
	{
		Guid SnapshotId { get; }
		string SnapshotDeviceObject { get; }
		string OriginalVolumeName { get; }
		string OriginatingMachine { get; }
		DateTime CreationTimestamp { get; }
		VssVolumeSnapshotAttributes SnapshotAttributes { get; }
	}

	public interface IVssQuery : IDisposable
	{
		IEnumerable<IVssSnapshotProperties> QuerySnapshots();
		IVssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
		void ExposeSnapshot(Guid snapshotId, ExposureType exposureType, string path);
		void UnexposeSnapshot(Guid snapshotId);
	}

	internal class VssSnapshotProperties : IVssSnapshotProperties
	{
		private const string DevicePrefix = @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy";
		private Guid id;
		private string folder;

		internal VssSnapshotProperties(Guid id, string folder)
		{
			this.id = id;
			this.folder = folder;
		}

		private string Read(string name)
		{
			string file = Path.Combine(folder, name);
			return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
		}

		public Guid SnapshotId { get { return id; } }
		public string SnapshotDeviceObject
		{
			get
			{
				string name = DevicePrefix + Number();
				string root = Path.GetFullPath(Path.Combine(folder, "root"));
				if (Volume.LinkTarget(name) != root)
				{
					Volume.Unassign(name);
					Volume.Assign(root, name);
				}
				return name;
			}
		}

		/// <summary>The snapshot's N, the next after the highest given when it has none.</summary>
		private int Number()
		{
			string file = Path.Combine(folder, "number");
			if (!File.Exists(file))
			{
				int highest = 0;
				foreach (string other in Directory.GetDirectories(Path.GetDirectoryName(folder)))
				{
					string number = Path.Combine(other, "number");
					if (File.Exists(number))
						highest = Math.Max(highest, int.Parse(File.ReadAllText(number).Trim()));
				}
				File.WriteAllText(file, (highest + 1).ToString());
			}
			return int.Parse(File.ReadAllText(file).Trim());
		}
		public string OriginalVolumeName { get { return Read("volume"); } }
		public string OriginatingMachine { get { return Read("machine"); } }
		public DateTime CreationTimestamp { get { return DateTime.Parse(Read("created"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal); } }

		public VssVolumeSnapshotAttributes SnapshotAttributes
		{
			get
			{
				string attributes = Read("attributes");
				return (VssVolumeSnapshotAttributes)(attributes.Length == 0 ? 0 : int.Parse(attributes));
			}
		}
	}

	internal class VssQuery : IVssQuery
	{
		private string Folder(Guid snapshotId)
		{
			string folder = Path.Combine(Path.Combine(VssFactory.StateFolder, "snapshots"), snapshotId.ToString());
			if (!Directory.Exists(folder))
				throw new ArgumentException("No snapshot " + snapshotId.ToString("B") + ".");
			return folder;
		}

		public IEnumerable<IVssSnapshotProperties> QuerySnapshots()
		{
			List<IVssSnapshotProperties> snapshots = new List<IVssSnapshotProperties>();
			string folder = Path.Combine(VssFactory.StateFolder, "snapshots");
			if (Directory.Exists(folder))
			{
				foreach (string snapshot in Directory.GetDirectories(folder))
				{
					Guid id;
					if (Guid.TryParse(Path.GetFileName(snapshot), out id) && Directory.Exists(Path.Combine(snapshot, "root")))
						snapshots.Add(new VssSnapshotProperties(id, snapshot));
				}
			}
			return snapshots;
		}

		public IVssSnapshotProperties GetSnapshotProperties(Guid snapshotId)
		{
			return new VssSnapshotProperties(snapshotId, Folder(snapshotId));
		}

		/// <summary>Links the (empty) folder at <c>path</c> to the snapshot's files.</summary>
		public void ExposeSnapshot(Guid snapshotId, ExposureType exposureType, string path)
		{
			string root = Path.Combine(Folder(snapshotId), "root");
			string link = path.TrimEnd('\\', '/');
			if (Directory.Exists(link) && Volume.LinkTarget(link) == null)
				Directory.Delete(link);
			if (Volume.Assign(root, link) != 0)
				throw new IOException("Cannot expose snapshot " + snapshotId.ToString("B") + " at " + path + ".");
			File.WriteAllText(Path.Combine(Folder(snapshotId), "exposed"), Path.GetFullPath(link));
		}

		/// <summary>Removes the snapshot's exposure, leaving an empty folder where it was.</summary>
		public void UnexposeSnapshot(Guid snapshotId)
		{
			string record = Path.Combine(Folder(snapshotId), "exposed");
			if (!File.Exists(record))
				return;
			string link = File.ReadAllText(record);
			Volume.Unassign(link);
			Directory.CreateDirectory(link);
			File.Delete(record);
		}

		public void Dispose()
		{
		}
	}
}
