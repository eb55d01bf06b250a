/*
 * Collects snapshot backup records of a virtual machine, keyed by lower-cased machine GUID, and
 * links them lazily into a parent–child tree by each record's parent ID. Adding a record marks the
 * tree stale, and queries rebuild it before use. Each node wraps one record and stamps its drive
 * entries with itself. This lets a drive entry walk to the same device in a parent or child
 * snapshot. GetLatestForDrive finds a drive by logical path, then moves to the newest snapshot
 * that holds the same device.
 */
using System;
using System.Collections.Generic;

using WelmeVio.IO;
using MountToolLib.Providers.VHD;

namespace MountToolLib.Providers.GuestSnapshot
{
	[Serializable]
	public class GuestSnapshotDriveInfo
	{
		private string logicalPath;
		public string LogicalPath { get { return logicalPath; } }

		private DriveDeviceInfo deviceInfo;
		public DriveDeviceInfo DeviceInfo { get { return deviceInfo; } }

		private GuestSnapshotNode snapshotNode;
		public GuestSnapshotNode SnapshotNode { get { return snapshotNode; } }

		/// <summary>
		/// Walks one level down, giving the entry for the same device in each child snapshot and
		/// skipping children that lack it. SetSnapshotNode must have run first.
		/// </summary>
		public GuestSnapshotDriveInfo[] SnapshotChildren
		{
			get
			{
				List<GuestSnapshotDriveInfo> childList = new List<GuestSnapshotDriveInfo>();
				GuestSnapshotDriveInfo newChild;

				foreach (GuestSnapshotNode childNodes in this.SnapshotNode.ChildNodes)
				{
					newChild = childNodes.GetDriveVolumeInformationForDevice(this.DeviceInfo);
					if (newChild != null) childList.Add(newChild);
				}

				return childList.ToArray();
			}
		}

		public GuestSnapshotDriveInfo SnapshotParent
		{
			get
			{
				// The result is null at the root, or when the parent snapshot has no entry for
				// this device.
				GuestSnapshotNode parentNode = this.SnapshotNode.ParentNode;
				if (parentNode == null) return null;
				return parentNode.GetDriveVolumeInformationForDevice(this.DeviceInfo);
			}
		}

		public GuestSnapshotDriveInfo(string logicalPath, DriveDeviceInfo deviceInfo)
		{
			this.logicalPath = logicalPath;
			this.deviceInfo = deviceInfo;
		}

		/// <summary>
		/// The node constructor calls this for each drive of its record, binding the entry to that
		/// snapshot.
		/// </summary>
		public void SetSnapshotNode(GuestSnapshotNode snapshotNode)
		{
			this.snapshotNode = snapshotNode;
		}
	}

	[Serializable]
	public class GuestSnapshotInformation
	{
		private GuestSnapshotNode rootSnapshotNode = null;
		private GuestSnapshotNode currentSnapshotNode = null;
		/// <summary>
		/// False after any new record is added. BuildTree sets it back to true.
		/// </summary>
		private bool snapshotTreeCurrent = false;

		private Dictionary<string, GuestSnapshotNode> snapshotNodes = new Dictionary<string, GuestSnapshotNode>();

		public GuestSnapshotInformation()
		{
		}

		public void SetCurrentSnapshot(SnapshotBackupInformation BackupInformation)
		{
			AddSnapshot(BackupInformation);

			// AddSnapshot ignores a GUID that is already present, so in that case the existing
			// node becomes current.
			currentSnapshotNode = snapshotNodes[BackupInformation.MachineGUID.ToLower()];
		}

		public void AddSnapshot(SnapshotBackupInformation BackupInformation)
		{
			string myUID = BackupInformation.MachineGUID.ToLower();
			GuestSnapshotNode newNode;

			if (!snapshotNodes.ContainsKey(myUID))
			{
				// Create node for virtual machine
				newNode = new GuestSnapshotNode(BackupInformation);

				// A record with no parent ID becomes the root. A later such record replaces it.
				if (String.IsNullOrEmpty(newNode.ParentID)) this.rootSnapshotNode = newNode;

				// Add to node collection
				snapshotNodes.Add(myUID, newNode);

				// Rebuild tree
				snapshotTreeCurrent = false;
			}
		}
		
		/// <summary>
		/// The first logical-path hit depends on dictionary order. After that, any newer node
		/// holding the same device replaces the current best. Because each comparison uses the
		/// updated best, the result is the newest holder whatever the visiting order. Example: from
		/// a hit at 10, nodes at 30 then 20 leave the entry at 30.
		/// </summary>
		public GuestSnapshotDriveInfo GetLatestForDrive(string originalVhdSourceFileName)
		{
			GuestSnapshotDriveInfo foundDriveInfo;
			EnsureTreeBuilt();
			
			// Get drive information for this VHD
			foundDriveInfo = this.GetDriveForVHDFromRoot(originalVhdSourceFileName);
			if (foundDriveInfo == null) return null;

			// Check for later versions of VHD
			foreach (GuestSnapshotNode node in this.snapshotNodes.Values)
			{
				if (node.TimeStamp > foundDriveInfo.SnapshotNode.TimeStamp)
				{
					GuestSnapshotDriveInfo newDriveInfo = node.GetDriveVolumeInformationForDevice(foundDriveInfo.DeviceInfo);
					if (newDriveInfo != null) foundDriveInfo = newDriveInfo;
				}
			}

			return foundDriveInfo;
		}

		public IBackupInformation GetRootSnapshotBackupInformation()
		{
			EnsureTreeBuilt();
			return null;
		}

		/// <summary>
		/// Links each node to the node named by its lower-cased parent ID. A parent ID with no
		/// matching node leaves that node unlinked. A rebuild relinks every node, which is why
		/// AddChildNode skips repeats.
		/// </summary>
		private void BuildTree()
		{
			foreach (GuestSnapshotNode node in this.snapshotNodes.Values)
			{
				string nodeParent = node.ParentID == null ? null : node.ParentID.ToLower();

				if (nodeParent != null)
				{
					if (snapshotNodes.ContainsKey(nodeParent))
					{
						GuestSnapshotNode parentNode = snapshotNodes[nodeParent];
						
						node.SetParentNode(parentNode);
						parentNode.AddChildNode(node);
					}
				}
			}

			snapshotTreeCurrent = true;
		}

		private void EnsureTreeBuilt()
		{
			if (!snapshotTreeCurrent) BuildTree();
		}


		private GuestSnapshotDriveInfo GetDriveForVHDFromRoot(string SourceFileName)
		{
			EnsureTreeBuilt();

			foreach (GuestSnapshotNode node in this.snapshotNodes.Values)
			{
				GuestSnapshotDriveInfo driveInfo = node.GetDrive(SourceFileName);
				if (driveInfo != null) return driveInfo;
			}

			return null;
		}
	}

	[Serializable]
	public class GuestSnapshotNode
	{
		 public GuestSnapshotNode[] ChildNodes { get { return childNodes.ToArray(); } }

		List<GuestSnapshotNode> childNodes = new List<GuestSnapshotNode>();

		private GuestSnapshotNode parentNode;
		
		private SnapshotBackupInformation backupInformation;

		public TimeSpan TimeStamp
		{
			get
			{
				return backupInformation.TimeStamp;
			}
		}

		public string ParentID
		{
			get
			{
				return backupInformation.ParentID;
			}
		}

		public GuestSnapshotNode ParentNode
		{
			get
			{
				return parentNode;
			}
		}

		public GuestSnapshotNode(SnapshotBackupInformation BackupInformation)
		{
			this.backupInformation = BackupInformation;

			foreach (GuestSnapshotDriveInfo driveInfo in BackupInformation.Drives)
			{
				driveInfo.SetSnapshotNode(this);
			}
		}

		public void AddChildNode(GuestSnapshotNode Child)
		{
			// A rebuilt tree links the same child again, so each is kept once.
			if (!childNodes.Contains(Child)) childNodes.Add(Child);
		}

		public void SetParentNode(GuestSnapshotNode Parent)
		{
			parentNode = Parent;
		}

		/// <summary>
		/// Matches logical paths without regard to case. A null name or a null path never matches.
		/// </summary>
		public GuestSnapshotDriveInfo GetDrive(string VHDFileName)
		{
			if (VHDFileName == null) return null;
			foreach (GuestSnapshotDriveInfo driveInfo in this.backupInformation.Drives)
			{
				if (driveInfo.LogicalPath != null && driveInfo.LogicalPath.ToLower() == VHDFileName.ToLower()) return driveInfo;
			}
			return null;
		}

		/// <summary>
		/// Returns the first drive whose device info equals the given one under ==, or null if none
		/// does.
		/// </summary>
		public GuestSnapshotDriveInfo GetDriveVolumeInformationForDevice(DriveDeviceInfo DriveDeviceToMatch)
		{
			foreach (GuestSnapshotDriveInfo driveInfo in this.backupInformation.Drives)
			{
				if (driveInfo.DeviceInfo == DriveDeviceToMatch) return driveInfo;
			}
			return null;
		}
	}
}
