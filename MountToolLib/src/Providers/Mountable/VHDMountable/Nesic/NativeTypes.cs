using System;
using System.Runtime.InteropServices;

namespace MountToolLib.Providers.Mountable.VHDMountable.Nesic
{
	/// <summary>VHD footer disk types.</summary>
	public enum DiskType
	{
		VHD_DISK_FIXED = 2,
		VHD_DISK_DYNAMIC = 3,
		VHD_DISK_DIFFERENCING = 4
	}

	/// <summary>One partition of a disk image, as the driver reports it (32 bytes).</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PARTITION_INFORMATION
	{
		public long StartingOffset;
		public ulong PartitionLength;
		public uint HiddenSectors;
		public int PartitionNumber;
		public byte PartitionType;
		public byte BootIndicator;
		/// <summary>1 when the driver recognises the partition's file system.</summary>
		public byte RecognizedPartition;
		public byte RewritePartition;
	}

	/// <summary>A request to mount partition nPartitionNo of the image wszVolume at drive number nDosDriveNo (0 is A).</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct VHDMount
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string wszVolume;
		public int nDosDriveNo;
		public int bExclusiveAccess;
		public int bMountManager;
		public int bMountReadOnly;
		public int bMountRemovable;
		public int VolumeMountedReadOnlyAfterAccessDenied;
		public int nPartitionNo;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct VHDUnMount
	{
		public int nDosDriveNo;
		public int ignoreOpenFiles;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct VHDCreateParams
	{
		public uint BlockSize;
		public int DiskType;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string fileName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string parentName;
		public int OverWrite;
		public UInt64 DiskSize;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct GUID
	{
		public uint Data1;
		public ushort Data2;
		public ushort Data3;
		public ulong Data4;
	}

	/// <summary>A mounted volume, as GetMountedItems lists it.</summary>
	public struct VHDMountedItem
	{
		public UInt64 DiskLength;
		public int VolumeType;
		public int DriveNum;
		public string VolumeName;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct VHDVolProperties
	{
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct VHDResolveSymlink
	{
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct VHDDiskPartInfo
	{
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct VHDDiskGeomInfo
	{
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct VHDOpenTest
	{
	}
}
