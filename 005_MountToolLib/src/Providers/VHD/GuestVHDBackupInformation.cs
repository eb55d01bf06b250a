using System;
using System.Collections.Generic;
using MountToolLib.Providers.GuestSnapshot;

namespace MountToolLib.Providers.VHD
{
	/// <summary>A guest machine in a host's backup, with the snapshots of it that the backup holds.</summary>
	[Serializable]
	public class GuestVHDBackupInformation : VHDBackupInformation
	{
		private List<SnapshotBackupInformation> snapshots = new List<SnapshotBackupInformation>();

		public int SnapshotCount
		{
			get { return snapshots.Count; }
		}

		public void AddSnapshot(SnapshotBackupInformation snapshot)
		{
			snapshots.Add(snapshot);
		}

		/// <summary>The guest's snapshot tree.</summary>
		public GuestSnapshotInformation GetGuestSnapshotInformation(IGetMountedPathForHostFile hostFiles)
		{
			GuestSnapshotInformation information = new GuestSnapshotInformation();
			foreach (SnapshotBackupInformation snapshot in snapshots)
				information.AddSnapshot(snapshot);
			return information;
		}
	}
}
