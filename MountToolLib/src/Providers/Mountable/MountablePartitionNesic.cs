/*
 * Mounts one partition of a VHD image to a drive letter through NesicWrapper, and keeps its
 * settings-marked fields as persisted state. Mount picks a free drive letter when no exposed path
 * is set, then mounts that partition number. Unmount releases the letter. Each state change calls
 * OnDataChanged so the owning settings object sees it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MountToolLib.Providers.Mountable.VHDMountable;
using MountToolLib.Providers.Mountable.VHDMountable.Nesic;
using WelmeVio.IO;

namespace MountToolLib.Providers.Mountable
{
	[Serializable]
	class MountablePartitionNesic : DataChangedSettingsObject, IMountablePartition
	{
		[WelmeVio.Settings.Setting] int partitionIndex;
		[WelmeVio.Settings.Setting] int partitionNumber = 1; //effectively 1-based (partitionnumber == partitionindex+1)
		[WelmeVio.Settings.Setting] ulong size;
		[WelmeVio.Settings.Setting] string volumeName;
		[WelmeVio.Settings.Setting] bool isMounted;
		[WelmeVio.Settings.Setting] string sourcePath;
		[WelmeVio.Settings.Setting] string exposedPath;

		public MountablePartitionNesic(string sourceVHDpath, PARTITION_INFORMATION partInfo)
		{
			sourcePath = sourceVHDpath;
			partitionNumber = partInfo.PartitionNumber;
			// The index is the number minus one, e.g. partition number 2 gives index 1.
			partitionIndex = partInfo.PartitionNumber - 1;
			size = partInfo.PartitionLength;
			volumeName = "";
		}

		public MountablePartitionNesic(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}

		public int PartitionIndex
		{
			get
			{
				return this.partitionIndex;
			}
		}

		public ulong Size
		{
			get
			{
				return size;
			}
		}

		public string VolumeName
		{
			get
			{
				return this.volumeName;
			}
		}

		public bool IsMounted
		{
			get
			{
				return this.isMounted;
			}
		}

		public string SourcePath
		{
			get
			{
				// Joins the image path and the 1-based partition number, e.g. "disk.vhd" and 2
				// give "disk.vhd:2".
				return sourcePath + ":" + partitionNumber.ToString();
			}
		}

		public string ExposedPath
		{
			get
			{
				return this.exposedPath;
			}
			set
			{
				exposedPath = value;
			}
		}

		public void EnsureStatusReflectsReality()
		{
		}

		public void Mount()
		{
			if (string.IsNullOrEmpty(exposedPath))
			{
				DriveLetter drive = GetAvailableDriveLetter();
				exposedPath = drive.Path;
				OnDataChanged();
			}

			// Only the first character of the exposed path is used as the letter, e.g. "F:\"
			// mounts to F.
			DriveLetter driveLetter = new DriveLetter(ExposedPath[0]);

			NesicWrapper.Instance.Mount(sourcePath, driveLetter, false, partitionNumber);
			// This is set only after the wrapper call returns, so an exception from Mount leaves
			// isMounted as it was.
			isMounted = true;
			OnDataChanged();
		}

		public void Unmount()
		{
			if (isMounted && !string.IsNullOrEmpty(ExposedPath))
			{
				DriveLetter driveLetter = new DriveLetter(ExposedPath[0]);
				try
				{
					// A drive that is already gone counts as unmounted, because
					// DriveNotFoundException is swallowed and isMounted is still cleared below.
					// The full name picks the Nesic type over System.IO's class of the same name.
					NesicWrapper.Instance.Unmount(driveLetter);
				}
				catch(MountToolLib.Providers.Mountable.VHDMountable.Nesic.DriveNotFoundException)
				{
					
				}
			}
			isMounted = false;
			OnDataChanged();
		}

		public static DriveLetter GetAvailableDriveLetter()
		{
			// Takes the first letter in the returned list. A null or empty list throws
			// NoMoreFreeDriveLetterException.
			List<DriveLetter> driveLetters = MountToolUIService.Instance.GetUnreservedAvailableDriveLetters();

			if (driveLetters == null || driveLetters.Count == 0)
			{
				throw new NoMoreFreeDriveLetterException("Couldn't find free drive letter to mount to");
			}

			return driveLetters[0];
		}
	}
}
