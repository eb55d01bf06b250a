/*
 * Holds one machine's snapshot backup record: name, GUID, parent ID, a timestamp and the drives it
 * covers. The whole record is serializable.
 */
using System;
using System.Collections.Generic;

namespace MountToolLib.Providers.GuestSnapshot
{
	[Serializable]
	public class SnapshotBackupInformation
	{
		string machineName;
		string machineGUID;
		string parentID;
		TimeSpan timeStamp;
		List<GuestSnapshotDriveInfo> driveList;

		public string MachineName
		{
			get
			{
				return this.machineName;
			}
			set
			{
				machineName = value;
			}
		}

		public string MachineGUID
		{
			get
			{
				return this.machineGUID;
			}
			set
			{
				machineGUID = value;
			}
		}

		public string ParentID
		{
			get
			{
				return this.parentID;
			}
			set
			{
				parentID = value;
			}
		}

		/// <summary>
		/// This is read-only; it is set only through TimeStampTicks, which rebuilds it from a tick
		/// count, e.g. 10,000,000 ticks gives one second.
		/// </summary>
		public TimeSpan TimeStamp
		{
			get
			{
				return timeStamp;
			}
		}

		public long TimeStampTicks
		{
			get
			{
				return TimeStamp.Ticks;
			}
			set
			{
				timeStamp = new TimeSpan(value);
			}
		}

		/// <summary>
		/// Returns a new array copied from the list, so changing it leaves the held drives alone;
		/// Add appends.
		/// </summary>
		public GuestSnapshotDriveInfo[] Drives
		{
			get
			{
				return driveList.ToArray();
			}
		}

		public SnapshotBackupInformation()
		{
			driveList = new List<GuestSnapshotDriveInfo>();
		}

		public void Add(GuestSnapshotDriveInfo drive)
		{
			driveList.Add(drive);
		}
	}
}
