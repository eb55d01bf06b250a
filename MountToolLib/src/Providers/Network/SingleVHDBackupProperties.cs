/*
 * Describes a backup location made of one VHD file, optionally inside a VSS snapshot. Given a
 * snapshot GUID, the constructor queries VSS for that snapshot's properties and uses its creation
 * time as the restore point. Without one, the restore point is the file's creation time. Path and
 * origin members read from the snapshot properties when present and otherwise fall back to the
 * VHD's folder.
 */
using System;
using System.Runtime.Serialization;
using System.IO;

using WelmeVio.IO;
using WelmeVio.Globalization;
using WelmeVio.Win32;
using WelmeVio.Settings;
using WelmeVio.Replicator;
using WelmeVio.VSSInterop;

using MountToolLib.Providers.VSS;


namespace MountToolLib.Providers.Network
{
	[ClassSetting(ClassSectionType.Section)]
	[Serializable()]
	public class SingleVHDBackupProperties : WelmeVio.Settings.SettingsBase, IVSSBackupLocationProperties
	{
		[WelmeVio.Settings.Setting]
		private string vhdPath;
		[WelmeVio.Settings.Setting]
		private DateTime restorePoint;
		[WelmeVio.Settings.Setting]
		private VSSBackupLocationProperties vssProps;

		#region constructors
		public SingleVHDBackupProperties(string vhdPath)
		{
			this.vhdPath = vhdPath;
			restorePoint = Directory.GetCreationTime(vhdPath);
		}
		public SingleVHDBackupProperties(Guid vssSnapshotGuid, string vhdPath)
		{
			this.vhdPath = vhdPath;

			using (IVssQuery vssquery = VssFactory.CreateForQuery())
			{
				IVssSnapshotProperties vssSnapProp = vssquery.GetSnapshotProperties(vssSnapshotGuid);
				vssProps = new VSSBackupLocationProperties(vssSnapProp);
				// The snapshot timestamp is converted to local time to match the local creation
				// time used by the other constructor.
				restorePoint = vssSnapProp.CreationTimestamp.ToLocalTime();
			}
		}

		#endregion
		#region Serialization
		public SingleVHDBackupProperties(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
		#endregion

		#region IVSSBackupLocationProperties Members
		/// <summary>
		/// Unlike the members below, this one has no fallback for a non-VSS backup.
		/// </summary>
		public DriveLetter CurrentSourceDrive { get { return vssProps.CurrentSourceDrive; } }
		public DateTime RestorePoint { get { return restorePoint; } }
		public string OriginatingMachine { get { return IsVSSBackup ? vssProps.OriginatingMachine : "<UNKNOWN>"; } }
		public string DeviceSnapshotPath { get { return IsVSSBackup ? vssProps.DeviceSnapshotPath : Path.GetDirectoryName(vhdPath); } }
		public Guid VssSnapshotGuid { get { return IsVSSBackup ? vssProps.VssSnapshotGuid : Guid.Empty; } }

		public string BackupPath { get { return DeviceSnapshotPath; } }
		public string FullDataPath { get { return IsVSSBackup ? vssProps.FullDataPath : Path.GetDirectoryName(vhdPath); } }

		public string VHDPath { get { return vhdPath; } }
		/// <summary>
		/// A backup counts as VSS exactly when it was built with a snapshot GUID.
		/// </summary>
		public bool IsVSSBackup { get { return vssProps != null; } }
		#endregion
	}

}
