/*
 * Lists the VSS snapshots on this machine that hold a backup image folder with at least one
 * computer in it, and keeps each one as a restore point. The constructor queries the snapshots
 * once. GetDevicePathsWithImages and GetRestorePoints then only read that fixed list, grouping it
 * by the drive each snapshot was taken of.
 */
using System;
using System.Collections.Generic;
using WelmeVio.IO;
using WelmeVio.VSSInterop;
using MountToolLib.Providers.VHD;

namespace MountToolLib.Providers.VSS
{
	/// <summary>
	/// Each value is a key into the writer ids that SystemBackupInformation matches against a
	/// backup's writer metadata file names.
	/// </summary>
	public enum VSSWriter
	{
		HyperV
	}

	/// <summary>A restore point held in a VSS snapshot of the backup's volume.</summary>
	[Serializable]
	public class VSSBackupLocationProperties : IVSSBackupLocationProperties
	{
		private Guid snapshotGuid;
		private string deviceSnapshotPath;
		private DriveLetter sourceDrive;
		private string originatingMachine;
		private DateTime restorePoint;

		public VSSBackupLocationProperties(IVssSnapshotProperties properties)
		{
			snapshotGuid = properties.SnapshotId;
			deviceSnapshotPath = properties.SnapshotDeviceObject;
			// The drive letter is the first character of the original volume name.
			sourceDrive = new DriveLetter(properties.OriginalVolumeName[0]);
			originatingMachine = properties.OriginatingMachine;
			// Converted to local time, and BackupLocationPropertiesComparer orders restore points
			// by this value.
			restorePoint = properties.CreationTimestamp.ToLocalTime();
		}

		public Guid VssSnapshotGuid { get { return snapshotGuid; } }
		public string DeviceSnapshotPath { get { return deviceSnapshotPath; } }
		public DriveLetter CurrentSourceDrive { get { return sourceDrive; } }
		public DateTime RestorePoint { get { return restorePoint; } }
		public bool IsVSSBackup { get { return true; } }
		public string OriginatingMachine { get { return originatingMachine; } }
		/// <summary>
		/// Both paths are the snapshot device path, and GetVHDBackupDirectory looks for the image
		/// folder under it.
		/// </summary>
		public string BackupPath { get { return deviceSnapshotPath; } }
		public string FullDataPath { get { return deviceSnapshotPath; } }
	}

	/// <summary>The VSS snapshots of this machine's volumes that hold backups.</summary>
	public class VSSSnapshotInformation
	{
		private List<VSSBackupLocationProperties> restorePoints = new List<VSSBackupLocationProperties>();

		public VSSSnapshotInformation()
		{
			using (IVssQuery query = VssFactory.CreateForQuery())
			{
				foreach (IVssSnapshotProperties snapshot in query.QuerySnapshots())
				{
					// Snapshots with no imaged computer under their root are skipped, so every
					// kept point has at least one.
					if (VHDBackupHelper.NumberOfComputersImagedInPath(snapshot.SnapshotDeviceObject) > 0)
						restorePoints.Add(new VSSBackupLocationProperties(snapshot));
				}
			}
		}

		/// <summary>The drives that have snapshots holding backups, in order.</summary>
		public List<DriveLetter> GetDevicePathsWithImages()
		{
			List<DriveLetter> drives = new List<DriveLetter>();
			foreach (VSSBackupLocationProperties point in restorePoints)
			{
				// A drive with several snapshots appears only once, and the sort puts the list in
				// drive order.
				if (!drives.Contains(point.CurrentSourceDrive))
					drives.Add(point.CurrentSourceDrive);
			}
			drives.Sort();
			return drives;
		}

		public List<IBackupLocationProperties> GetRestorePoints(DriveLetter drive)
		{
			List<IBackupLocationProperties> points = new List<IBackupLocationProperties>();
			foreach (VSSBackupLocationProperties point in restorePoints)
			{
				// Matches by DriveLetter equality, so a drive with no snapshots gives an empty
				// list, not null.
				if (point.CurrentSourceDrive == drive)
					points.Add(point);
			}
			return points;
		}
	}
}
