using System;
using System.Collections.Generic;
using WelmeVio.IO;

namespace MountToolLib
{
	/// <summary>Something that is mounted from a source and exposed at a path.</summary>
	public interface IMountable
	{
		bool IsMounted { get; }
		string SourcePath { get; }
		string ExposedPath { get; set; }
		void Mount();
		void Unmount();
		/// <summary>Unmounts what the recorded status says is mounted but no longer is.</summary>
		void EnsureStatusReflectsReality();
	}

	/// <summary>One partition of a mounted disk.</summary>
	public interface IMountablePartition : IMountable
	{
		int PartitionIndex { get; }
		ulong Size { get; }
		string VolumeName { get; }
	}

	/// <summary>A mountable virtual hard disk.</summary>
	public interface IVHDMountable : IMountable
	{
		new string SourcePath { get; set; }
		IMountablePartition[] MountableVolumes { get; }
		bool MountViaDifferencingVhd { get; set; }
		void Reconnect(string child, string parent);
		string GetParent(string child);
		void CreateDifferencing(string child, string parent);
		int MountableVolumeNumberStartsFrom { get; }
	}

	/// <summary>A VSS snapshot, exposed so its files can be read.</summary>
	public interface ISnapshotMountable : IMountable
	{
		Guid SnapshotGuid { get; }
		string SnapshotRoot { get; }
		string GetClientAccessiblePath();
		bool IsClientAccessible { get; }
		string TranslatePath(string fromPath);
		string GetRelativePathFromSnapshotRoot(string snapshotPath);
		bool IsSnapshotPath(string path);
		string GetSnapshotRoot(string path);
	}

	/// <summary>A backed-up drive that can be mounted at a drive letter.</summary>
	public interface IMountableDrive : IMountable
	{
		Guid TaskId { get; set; }
		DriveLetter MountedDriveLetter { get; set; }
		string OriginalSourceString { get; }
		DateTime OriginalDateTime { get; }
		ISnapshotMountable GetSnapshotMountable();
		event EventHandler<MultipleVolumesEventArgs> HandleMultipleVolumes;
	}

	/// <summary>One machine's backup at one restore point.</summary>
	public interface IBackupInformation
	{
		IMountableDrive[] AvailableDrives { get; }
		IBackupInformation[] AvailableGuests { get; }
		DateTime DateTime { get; }
		string OriginalMachineName { get; }
	}

	public interface IDataChangedActor
	{
		void DataChangedAction();
	}

	/// <summary>What a caller of the library uses: drive letters, backups, mounts and exposures.</summary>
	public interface IMountToolUIService : IDataChangedActor
	{
		int MaxRestorePoints { get; set; }
		List<IMountableDrive> CurrentMountList { get; }
		void SetReservedDriveLetters(params DriveLetter[] reservedLetters);
		void ClearReservedDriveLetters();
		List<DriveLetter> GetAvailableDriveLetters();
		List<DriveLetter> GetUnreservedAvailableDriveLetters();
		List<DriveLetter> GetLocalDrivesWithSnapshots(bool searchRemovableMedia);
		void Mount(IMountableDrive driveDetails);
		void Unmount(IMountableDrive driveDetails);
		event EventHandler<MultipleVolumesEventArgs> HandleMultipleVolumes;
		List<IBackupInformation> GetAvailableBackups(string path, SnapshotTypes types, out int numBackupsNotChecked);
		List<IBackupInformation> GetAvailableBackups(DriveLetter drive, SnapshotTypes types, out int numBackupsNotChecked);
		IMountableDrive GetMountableForSingleVHD(string vhdPath);
		IMountableDrive GetMountableForSingleVHD(Guid vssSnapshotGuid, string vhdPath);
		void RequestExposeMountable(ExposeMountableEventArgs args);
		void RequestUnexposeMountable(UnexposeMountableEventArgs args);
	}

	/// <summary>Where a backup is and when it was taken.</summary>
	public interface IBackupLocationProperties
	{
		DateTime RestorePoint { get; }
		bool IsVSSBackup { get; }
		string OriginatingMachine { get; }
		string BackupPath { get; }
		string FullDataPath { get; }
	}

	/// <summary>A backup that is read through a VSS snapshot.</summary>
	public interface IVSSBackupLocationProperties : IBackupLocationProperties
	{
		Guid VssSnapshotGuid { get; }
		string DeviceSnapshotPath { get; }
		DriveLetter CurrentSourceDrive { get; }
	}

	/// <summary>Finds where a file of the backed-up host is, once its volume is mounted.</summary>
	public interface IGetMountedPathForHostFile
	{
		string GetMountedPathForHostFile(string hostFilePath);
		string GetMountedPathForHostFile(string hostFilePath, out string mountRoot);
	}

	[Flags]
	public enum SnapshotTypes
	{
		HyperV = 1,
		NonHyperV = 2,
		All = HyperV | NonHyperV
	}
}

namespace MountToolLib.DiskAPI
{
	/// <summary>Marks the namespace, which DiskIO imports.</summary>
	public static class NamespaceMarker
	{
	}
}
