using System;
using System.Collections.Generic;
using System.Management;
using System.Xml;
using System.Runtime.Serialization;
using WelmeVio;
using WelmeVio.IO;
using WelmeVio.Settings;
using WelmeVio.Functional;
using WelmeVio.Logging;
using MountToolLib.Providers.Mountable.VHDMountable.MSAPI;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
	/// <summary>
	/// Wrapper for a locally mounted virtual hard drive (VHD).
	/// Relies on the Microsoft Imaging API which must be installed separately
	/// to use this class.
	/// </summary>
	[Serializable]
	[ClassSetting(ClassSectionType.Object)]
	public class MSAPIMountable : BaseMountable, IVHDMountable
	{
		[Setting]
		private string vhd;
		[Setting]
		private string differencingVhd;
		[Setting]
		private bool mountViaDifferencingVhd = false;
		[Setting]
		private MountableVolume[] mountableVolumes = new MountableVolume[] { };
		[Setting]
		private string driveDeviceID;

		/// <summary>
		/// Gets the path of the VHD that is actually used for mounting
		/// </summary>
		public string MountedVhd
		{
			// When the flag is set but no differencing path has been created yet, this is null,
			// and Unmount then skips the detach.
			get { return this.MountViaDifferencingVhd ? this.differencingVhd : this.vhd; }
		}

		/// <summary>
		/// Gets the device id of the mounted drive
		/// </summary>
		public string DriveDeviceID
		{
			get { return this.driveDeviceID; }
		}

		/// <summary>
		/// Gets the number that the first volume on the mounted drive will have.
		/// </summary>
		public int MountableVolumeNumberStartsFrom
		{
			get { return 0; }
		}

		/// <summary>
		/// Creates a new ImageManagementService object
		/// </summary>
		/// <returns></returns>
		protected static ManagementObject CreateImagingManagementObject()
		{
			// Throws instead of returning null, so every imaging call fails with one clear message
			// when the Hyper-V imaging service is missing.
			ManagementScope scope = new ManagementScope(@"root\virtualization", null);
			ManagementObject obj = Utility.GetServiceObject(scope, "Msvm_ImageManagementService");
			if (obj == null)
			{
				throw new NotSupportedException("The Microsoft Imaging API is not available on this computer");
			}
			return obj;
		}

		/// <summary>
		/// Returns whether or not the Microsoft Imaging API Library is available on
		/// the current platform.
		/// </summary>
		/// <returns></returns>
		public static bool IsAPIAvailable()
		{
			ManagementScope scope = new ManagementScope(@"root\virtualization", null);
			ManagementObject obj = Utility.GetServiceObject(scope, "Msvm_ImageManagementService");
			if (obj == null)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Parameterless constructor for IBarSerializer
		/// </summary>
		public MSAPIMountable()
			: base()
		{ }
		/// <summary>
		/// For IBarSerializable
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public MSAPIMountable(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{ }

		#region IMountable Members

		/// <summary>
		/// Gets the drives on the currently mounted Virtual Hard Drive.
		/// </summary>
		public IMountablePartition[] MountableVolumes
		{
			// Returns a copy, so callers cannot alter the stored array, and Unmount can loop over
			// it while the field is reset.
			get { return new List<IMountablePartition>(this.mountableVolumes).ToArray(); }
		}

		/// <summary>
		/// Gets or sets the path of the original VHD.
		/// </summary>
		public string SourcePath
		{
			get { return this.vhd; }
			set { this.vhd = value; }
		}

		/// <summary>
		/// Gets or sets whether the VHD is mounted via a temporary differencing VHD.
		/// </summary>
		public bool MountViaDifferencingVhd
		{
			get { return this.mountViaDifferencingVhd; }
			set { this.mountViaDifferencingVhd = value; }
		}

		/// <summary>
		/// Links the child vhd back to the given parent vhd.
		/// </summary>
		/// <param name="childPath"></param>
		/// <param name="parentPath"></param>
		public void Reconnect(string childPath, string parentPath)
		{
			// Always forces the reconnect.
			APIReconnectVHD(childPath, parentPath, true);
		}

		/// <summary>
		/// Gets the parent path of the given child vhd.
		/// </summary>
		/// <param name="childPath"></param>
		/// <returns></returns>
		public string GetParent(string childPath)
		{
			return APIGetParentVHD(childPath);
		}

		/// <summary>
		/// Creates a new differencing vhd on the given parent vhd.
		/// </summary>
		/// <param name="childVhd"></param>
		/// <param name="parentVhd"></param>
		public void CreateDifferencing(string childVhd, string parentVhd)
		{
			APICreateDifferencingVHD(childVhd, parentVhd);
		}

		string IMountable.ExposedPath
		{
			get
			{
				return this.driveDeviceID;
			}
			set
			{
				// The exposed path is the drive ID, set only by mounting.
				throw new NotSupportedException("Can't set the exposed path of an MSAPIMountable");
			}
		}
		/// <summary>
		/// Mounts the currently selected Virtual Hard Drive.
		/// Automatically creates a differencing VHD if MountViaDifferencingVhd
		/// is true - if mounting fails, the differencing vhd file will be
		/// removed before returning.
		/// </summary>
		public void Mount()
		{
			try
			{
				if (this.MountViaDifferencingVhd)
				{
					// The differencing path is saved before attaching, so an interrupted mount
					// still leaves a record of the file to delete.
					EnsureMountableVHD();
					OnDataChanged();
				}
				MountVHD();
				this.isMounted = true;
			}
			catch
			{
				// Undoes any partial mount, including the differencing file, before rethrowing the
				// original error.
				try { this.Unmount(); }
				catch { }
				throw;
			}
		}

		/// <summary>
		/// Unmounts the currently selected Virtual Hard Drive and deletes any
		/// temporary differencing vhd.
		/// </summary>
		public override void Unmount()
		{
			// Volumes are released before the disk is detached. Each failure is ignored so the
			// remaining cleanup still runs.
			foreach (IMountable unmountableVolume in this.MountableVolumes)
			{
				try { unmountableVolume.Unmount(); }
				catch { }
			}

			if (!string.IsNullOrEmpty(this.MountedVhd))
			{
				try { APIUnmountVHD(this.MountedVhd); }
				catch { }
			}

			// Runs after the detach, so the differencing file is no longer attached when it is
			// deleted.
			DeleteMountableVHD();

			this.driveDeviceID = null;
			this.mountableVolumes = new MountableVolume[] { };
			this.isMounted = false;
			OnDataChanged();
		}
		#endregion

		/// <summary>
		/// Checks that the object's IsMounted flag matches the
		/// current state of the VHD on the system.
		/// Used by MountManager to determine whether or not the object
		/// needs its status to be refreshed.
		/// </summary>
		/// <returns></returns>
		public override bool DoesStatusReflectReality()
		{
			try
			{
				if (!this.IsMounted)
				{
					// Not mounted, yet still holding a drive ID or volumes, means the stored state
					// is stale.
					if (!string.IsNullOrEmpty(this.DriveDeviceID) || this.MountableVolumes.Length > 0)
					{
						return false;
					}
				}
				if (this.IsMounted)
				{
					if (string.IsNullOrEmpty(this.DriveDeviceID))
					{
						return false;
					}
					foreach (DiskVolume volume in mountableVolumes)
					{
						if (string.IsNullOrEmpty(volume.VolumeID))
						{
							return false;
						}
						try
						{
							// A different serial means the volume ID now refers to some other
							// volume. If the serial lookup fails, the drive check below decides.
							if (Volume.GetVolumeSerialNumber(volume.VolumeID) != volume.VolumeSerialNumber)
							{
								return false;
							}
						}
						catch { }

						// Compared without trailing backslashes and ignoring case.
						string currentDriveForVolume = Volume.GetPhysicalDrive(volume.VolumeID).TrimEnd('\\').ToLower();
						if (currentDriveForVolume != this.DriveDeviceID.TrimEnd('\\').ToLower())
						{
							return false;
						}
					}
				}
			}
			catch { return false; }
			return true;
		}

		/// <summary>
		/// Removes any temporary differencing VHD if one was created during the mount.
		/// </summary>
		private void DeleteMountableVHD()
		{
			if (!string.IsNullOrEmpty(this.differencingVhd))
			{
				try
				{
					if (System.IO.File.Exists(this.differencingVhd))
					{
						System.IO.File.Delete(this.differencingVhd);
					}
				}
				catch { }

				// Cleared even if the delete failed, so the same file is not tried again.
				this.differencingVhd = null;
				OnDataChanged();
			}
		}

		/// <summary>
		/// Tries to mount the VHD.
		/// If there is a problem, an exception will be thrown, as well as attempting
		/// to unmount the drive if it mounted.
		/// </summary>
		/// <returns></returns>
		private void MountVHD()
		{
			try
			{
				// Volumes and disks are recorded before attaching, so anything that appears
				// afterwards can be attributed to this mount.
				List<string> oldVolumes = new List<string>(Volume.GetVolumes());
				List<string> oldDrives = Volume.GetDiskDrivesWMI();

				string driveDeviceID = APIMountVHD(this.MountedVhd);

				List<DiskPartition> diskPartitions;
				int formattedPartitionCount, unformattedPartitionCount;
				List<DiskVolume> confirmedVolumes;
				driveDeviceID = FindMountedVolumes(oldVolumes, oldDrives, driveDeviceID, out diskPartitions, out formattedPartitionCount, out unformattedPartitionCount, out confirmedVolumes);

				// With no confirmed volumes, the formatted count chooses the error: -1 means the
				// drive was not identified, above 0 means formatted partitions exist without
				// volumes, and 0 means the image holds no formatted volume.
				if (confirmedVolumes.Count == 0)
				{
					if (formattedPartitionCount == -1)
					{
						throw new VHDMountingException("More than one new drive appeared during the mounting process");
					}
					else if (formattedPartitionCount > 0)
					{
						// problem: disk didn't come online!
						int diskIndex = diskPartitions[0].DiskIndex;
						bool wasOnline = false;
						try
						{
							wasOnline = DiskPart.IsDiskOnline(diskIndex);
							// If the disk is already online, bringing it online cannot help. Both
							// throws in this block are rewrapped by the catch below, which keeps
							// them as the inner exception.
							if (wasOnline)
							{
								throw new VHDMountingException("The volumes didn't appear for the mounted disk");
							}

							// try to repair
							DiskPart.MakeDiskOnline(diskIndex);
						    // Rescans against the same pre-mount lists after bringing the disk
						    // online, refreshing the out values checked next.
						    FindMountedVolumes(oldVolumes, oldDrives, driveDeviceID, out diskPartitions, out formattedPartitionCount, out unformattedPartitionCount, out confirmedVolumes);
								
							if (confirmedVolumes.Count == 0 && formattedPartitionCount > 0)
							{
								throw new VHDMountingException("The drive mounted as offline and couldn't be brought online");
							}
						}
						catch (Exception ex)
						{
							throw new VHDMountingException("The drive mounted OK but the disk's volumes didn't appear and a problem occurred while ensuring the disk was online", ex);
						}
					}
					else
					{
						throw new InvalidVHDException("The selected vhd doesn't contain any formatted volumes");
					}
				}
				// State is stored only once volumes are confirmed. OnDataChanged saves it so a
				// later Unmount can find the disk.
				this.driveDeviceID = driveDeviceID;
				this.mountableVolumes = confirmedVolumes.ConvertAll<MountableVolume>(delegate(DiskVolume volume) { return new MountableVolume(volume); }).ToArray();
				OnDataChanged();

				// Removes the mount points Windows assigned by itself to each new volume, after
				// the state above is saved.
				UnexposeAllVolumes(confirmedVolumes);
			}
			catch
			{
				// Cleans up the attached disk and the differencing file. Its own failure is
				// swallowed so the original exception propagates. Mount calls Unmount again on the
				// same failure, which is harmless because every Unmount step tolerates empty state
				// and swallows errors.
				try { this.Unmount(); }
				catch { }
				throw;
			}
		}

		private static string FindMountedVolumes(List<string> oldVolumes, List<string> oldDrives, string driveDeviceID, out List<DiskPartition> diskPartitions, out int formattedPartitionCount, out int unformattedPartitionCount, out List<DiskVolume> confirmedVolumes)
		{
			diskPartitions = null;
			// These stay -1 when no drive ID is ever resolved. MountVHD reads a formatted count of
			// -1 as "more than one new drive appeared".
			formattedPartitionCount = -1;
			unformattedPartitionCount = -1;

			TimeSpan maxWaitTime = TimeSpan.FromSeconds(30);
			List<string> newlyMountedVolumes;
			bool timedOut;
			DateTime startTime = DateTimeEx.Now;
			do
			{
				newlyMountedVolumes = WaitForNewVolumesToAppear(oldVolumes, out timedOut);

				// The mount job may give no drive ID. The disk list is then compared with the one
				// taken before mounting, and a new disk is accepted only when exactly one
				// appeared, since with more the right one cannot be told apart.
				if (string.IsNullOrEmpty(driveDeviceID))
				{
					List<string> newDrives = Volume.GetNewDiskDrivesWMI(oldDrives);
					if (newDrives.Count == 1)
					{
						driveDeviceID = newDrives[0];
					}
				}
				if (!String.IsNullOrEmpty(driveDeviceID))
				{
					diskPartitions = Volume.GetPartitionsForDiskDriveWMI(driveDeviceID, out formattedPartitionCount, out unformattedPartitionCount);
				}
			}
			// Polls for up to 30 seconds while the disk is still unknown, while WMI reports fewer
			// formatted partitions than partitions, or while fewer new volumes than partitions
			// have appeared. Example: 2 partitions, 1 formatted keeps polling to the limit. The
			// check runs after each pass, and a pass can block about 10 seconds, so the total can
			// reach about 40 seconds.
			while (DateTimeEx.Now.Subtract(startTime) <= maxWaitTime &&
				(diskPartitions == null || formattedPartitionCount != diskPartitions.Count || newlyMountedVolumes.Count < diskPartitions.Count));

			confirmedVolumes = ConfirmNewVolumes(diskPartitions, newlyMountedVolumes);
			return driveDeviceID;
		}

		/// <summary>
		/// Confirms the newly mounted volumes on the drive by making sure they belong
		/// to the drive.  This is necessary because the drive might come online after
		/// another drive.
		/// </summary>
		/// <param name="diskPartitions"></param>
		/// <param name="newlyMountedVolumes"></param>
		/// <returns></returns>
		private static List<DiskVolume> ConfirmNewVolumes(List<DiskPartition> diskPartitions, List<string> newlyMountedVolumes)
		{
			List<DiskVolume> confirmedVolumes = new List<DiskVolume>();
			if (diskPartitions == null)
			{
				return confirmedVolumes;
			}
			foreach (string volumeId in newlyMountedVolumes)
			{
				int driveIndex, driveNumber, partitionIndex;
				if (Volume.GetDeviceNumbers(volumeId, out driveIndex, out driveNumber, out partitionIndex))
				{
					DiskPartition partition = diskPartitions.Find(delegate(DiskPartition checkPartition)
						{
							// The partition's DiskIndex is compared with driveNumber. A volume
							// from another disk that came online at the same time finds no
							// partition here and is dropped.
							return checkPartition.DiskIndex == driveNumber && checkPartition.PartitionIndex == partitionIndex;
						});
					if (partition != null)
					{
						// A failed serial or label lookup leaves -1 or "", and the volume is still
						// confirmed.
						long volumeSerialNumber = -1;
						try { volumeSerialNumber = Volume.GetVolumeSerialNumber(volumeId); }
						catch { }
						string driveLabel = "";
						try { driveLabel = Volume.GetVolumeLabel(volumeId); }
						catch { }
						confirmedVolumes.Add(new DiskVolume(partition, driveLabel, volumeSerialNumber, volumeId));
					}
				}
			}
			return confirmedVolumes;
		}

		/// <summary>
		/// Unexposes all of the volumes at once rather than consecutively so
		/// Windows has less trouble with its drive letter tracking
		/// </summary>
		private static void UnexposeAllVolumes(List<DiskVolume> volumes)
		{
			foreach (DiskVolume volume in volumes)
			{
				if (!string.IsNullOrEmpty(volume.VolumeID))
				{
					foreach (string driveLetter in Volume.GetVolumeMountPoints(volume.VolumeID))
					{
						MountableVolume.SafeUnassign(driveLetter, volume.VolumeID);
					}
				}
			}
		}

		/// <summary>
		/// Waits for the drive to appear since as soon as the process ends, the
		/// volume may not yet be visible to users.
		/// Uses polling first, and if it doesn't detect it, we also hook up a
		/// device changed event (though this event will also notify on other events).
		/// </summary>
		/// <param name="oldVolumes"></param>
		/// <returns></returns>
		private static List<string> WaitForNewVolumesToAppear(List<string> oldVolumes, out bool timedOut)
		{
			timedOut = false;
			List<string> newlyMountedVolumes = Volume.GetNewVolumes(oldVolumes);
			// The first check is an immediate poll. Only if it finds nothing does this wait, up to
			// 10 seconds, on device-node change events, rechecking on each event.
			if (newlyMountedVolumes.Count == 0)
			{
				// poll didn't detect a new volume - try the event.
				TimeSpan eventMaxTime = TimeSpan.FromSeconds(10);
				timedOut = !Volume.WaitForDeviceChangedEvent(DeviceChangedEventType.DeviceNodesChanged, eventMaxTime,
					delegate(object sender, DeviceChangedEventArgs args)
					{
						newlyMountedVolumes = Volume.GetNewVolumes(oldVolumes);
						if (newlyMountedVolumes.Count > 0)
						{
							args.StopLooking = true;
						}
					});
				// Queries again to drop volumes that went away during the wait.
				if (newlyMountedVolumes.Count > 0)
				{
					// throw away volumes that have since unmounted
					newlyMountedVolumes = Volume.GetNewVolumes(oldVolumes);
				}
			}
			return newlyMountedVolumes;
		}

		/// <summary>
		/// Handles creation of the temporary differencing vhd that may be
		/// created to ensure that accessing the vhd doesn't modify it.
		/// </summary>
		private void EnsureMountableVHD()
		{
			this.differencingVhd = GetTempMountPath();
			this.OnDataChanged();  // store the temp vhd filename in case Unmount isn't called for whatever reason.
			string newVhd = this.differencingVhd;
			string parentVhd = this.vhd;
			APICreateDifferencingVHD(newVhd, parentVhd);
		}

		/// <summary>
		/// Generates an unused random temporary filename with the .vhd extension.
		/// </summary>
		/// <returns></returns>
		private string GetTempMountPath()
		{
			// GetTempFileName creates an empty file to reserve a unique name. That file is deleted
			// and a suffix is appended, e.g. "tmp1F.tmp" becomes "tmp1F.tmp_difference.vhd", a
			// path the create call then makes.
			string tempPath = System.IO.Path.GetTempFileName();
			System.IO.File.Delete(tempPath);
			return tempPath + "_difference.vhd";
		}

		#region Static ms api calls

		/// <summary>
		/// Unmounts the specified local virtual hard disk.
		/// </summary>
		/// <param name="vhdToUnmount"></param>
		public static void APIUnmountVHD(string vhdToUnmount)
		{
			EventLog.AlternateLog("MSAPI", string.Format("APIUnmountVHD for '{0}'", vhdToUnmount));

			using (ManagementObject imageManagementObject = CreateImagingManagementObject())
			using (ManagementBaseObject inParams = imageManagementObject.GetMethodParameters("Unmount"))
			{
				inParams["Path"] = vhdToUnmount;
				using (ManagementBaseObject outParams = imageManagementObject.InvokeMethod("Unmount", inParams, null))
				{
					ManagementObject outputJob;
					string outputJobStatus;
					uint returnCode = Utility.GetInvokeResult(outParams, imageManagementObject.Scope, out outputJob, out outputJobStatus);

					if (returnCode != 0)
					{
						EventLog.AlternateLog("MSAPI", string.Format("Failed to unmount, return code {0} = {1}, '{2}'", returnCode, (ReturnCode)returnCode, outputJobStatus));
						throw new MSAPIException("Failed to unmount", returnCode, ((MSAPI.ReturnCode)returnCode).ToString());
					}
				}
			}
		}

		/// <summary>
		/// Mounts the specified vhd and returns the device id for the mounted drive.
		/// </summary>
		/// <param name="vhdToMount"></param>
		/// <returns></returns>
		public static string APIMountVHD(string vhdToMount)
		{
			EventLog.AlternateLog("MSAPI", string.Format("APIMountVHD for '{0}'", vhdToMount));
			using (ManagementObject imageManagementObject = CreateImagingManagementObject())
			using (ManagementBaseObject inParams = imageManagementObject.GetMethodParameters("Mount"))
			{
				inParams["Path"] = vhdToMount;
				using (ManagementBaseObject outParams = imageManagementObject.InvokeMethod("Mount", inParams, null))
				{
					ManagementObject outputJob;
					string outputJobStatus;
					uint returnCode = Utility.GetInvokeResult(outParams, imageManagementObject.Scope, out outputJob, out outputJobStatus);

					// Success needs both a zero return code and a job, because the drive ID is
					// read from the job's related objects.
					if (returnCode == 0 && outputJob != null)
					{
						string driveDeviceID = Utility.GetRelatedDriveDeviceIDForJob(imageManagementObject.Scope, outputJob);
						return driveDeviceID;
					}

					if (returnCode == (uint)ReturnCode.Failed)
					{
						// The job status text is localized, so the unsupported-format message is
						// matched in English and in German and reported as NonNTFSVHDException.
						if (outputJobStatus.Contains("The version does not support this version of the file format")
							|| outputJobStatus.Contains("diese Version des Dateiformats nicht"))
						{
							string errorMessage = "This version of Hyper-V does not support mounting from the selected file system type. Try copying the backup locally and mounting from there.";
							EventLog.AlternateLog("MSAPI", errorMessage);
							throw new NonNTFSVHDException(errorMessage);
						}
					}

					EventLog.AlternateLog("MSAPI", string.Format("Failed to mount, error {0}, '{1}'", returnCode, outputJobStatus));
					throw new MSAPIException("Failed to mount", returnCode, outputJobStatus);
				}
			}
		}

		/// <summary>
		/// Validates the vhd - runs the Hyper-V validate function against it.
		/// </summary>
		/// <param name="vhdToMount"></param>
		/// <returns></returns>
		public static bool APIValidateVHD(string vhdToMount)
		{
			EventLog.AlternateLog("MSAPI", string.Format("APIValidateVHD for '{0}'", vhdToMount));

			using (ManagementObject imageManagementObject = CreateImagingManagementObject())
			using (ManagementBaseObject inParams = imageManagementObject.GetMethodParameters("ValidateVirtualHardDisk"))
			{
				inParams["Path"] = vhdToMount;
				using (ManagementBaseObject outParams = imageManagementObject.InvokeMethod("ValidateVirtualHardDisk", inParams, null))
				{
					ManagementObject outputJob;
					string outputJobStatus;
					uint returnCode = Utility.GetInvokeResult(outParams, imageManagementObject.Scope, out outputJob, out outputJobStatus);

					if (returnCode != 0)
					{
						EventLog.AlternateLog("MSAPI", string.Format("Failed to verify, error {0}, '{1}'", returnCode, outputJobStatus));
						throw new MSAPIException("Failed to verify", returnCode, outputJobStatus);
					}
					return returnCode == 0;
				}
			}
		}

		/// <summary>
		/// Links the child vhd back to the original parent vhd.
		/// </summary>
		/// <param name="childPath"></param>
		/// <param name="parentPath"></param>
		/// <param name="force"></param>
		public static void APIReconnectVHD(string childPath, string parentPath, bool force)
		{
			EventLog.AlternateLog("MSAPI", string.Format("APIReconnectVHD for '{0}' to {1} (force={2})", childPath, parentPath, force));

			using (ManagementObject imageManagementObject = CreateImagingManagementObject())
			using (ManagementBaseObject inParams = imageManagementObject.GetMethodParameters("ReconnectParentVirtualHardDisk"))
			{
				inParams["ParentPath"] = parentPath;
				inParams["ChildPath"] = childPath;
				inParams["Force"] = force;
				using (ManagementBaseObject outParams = imageManagementObject.InvokeMethod("ReconnectParentVirtualHardDisk", inParams, null))
				{
					ManagementObject outputJob;
					string outputJobStatus;
					uint returnCode = Utility.GetInvokeResult(outParams, imageManagementObject.Scope, out outputJob, out outputJobStatus);

					if (returnCode != 0)
					{
						EventLog.AlternateLog("MSAPI", string.Format("Failed to reconnect, error {0}, '{1}'", returnCode, outputJobStatus));
						throw new MSAPIException("Failed to reconnect", returnCode, outputJobStatus);
					}
				}
			}
		}

		/// <summary>
		/// Merges the difference vhd with its parent.
		/// </summary>
		/// <param name="sourcePath"></param>
		/// <param name="destinationPath"></param>
		public static void APIMergeVHD(string sourcePath, string destinationPath)
		{
			EventLog.AlternateLog("MSAPI", string.Format("APIMergeVHD src='{0}', dest='{1}'", sourcePath, destinationPath));

			using (ManagementObject imageManagementObject = CreateImagingManagementObject())
			using (ManagementBaseObject inParams = imageManagementObject.GetMethodParameters("MergeVirtualHardDisk"))
			{
				inParams["DestinationPath"] = destinationPath;
				inParams["SourcePath"] = sourcePath;
				using (ManagementBaseObject outParams = imageManagementObject.InvokeMethod("MergeVirtualHardDisk", inParams, null))
				{
					ManagementObject outputJob;
					string outputJobStatus;
					uint returnCode = Utility.GetInvokeResult(outParams, imageManagementObject.Scope, out outputJob, out outputJobStatus);

					if (returnCode != 0)
					{
						EventLog.AlternateLog("MSAPI", string.Format("Failed to merge. Error#{0} - {1}", returnCode, outputJobStatus));
						throw new MSAPIException("Failed to merge", returnCode, outputJobStatus);
					}
				}
			}
		}

		/// <summary>
		/// Returns the value of the 'parentpath' element from the xml
		/// in the 'info' element of the output of GetVirtualHardDiskInfo.
		/// </summary>
		/// <param name="childPath"></param>
		/// <returns></returns>
		public static string APIGetParentVHD(string childPath)
		{
			EventLog.AlternateLog("MSAPI", string.Format("APIGetParentVHD '{0}'", childPath));
			using (ManagementObject imageManagementObject = CreateImagingManagementObject())
			using (ManagementBaseObject inParams = imageManagementObject.GetMethodParameters("GetVirtualHardDiskInfo"))
			{
				inParams["Path"] = childPath;
				using (ManagementBaseObject outParams = imageManagementObject.InvokeMethod("GetVirtualHardDiskInfo", inParams, null))
				{
					ManagementObject outputJob;
					string outputJobStatus;
					uint returnCode = Utility.GetInvokeResult(outParams, imageManagementObject.Scope, out outputJob, out outputJobStatus);

					if (returnCode != 0 || outParams == null)
					{
						EventLog.AlternateLog("MSAPI", string.Format("Failed to get vdisk info, error {0}, '{1}'", returnCode, outputJobStatus));
						throw new MSAPIException("Failed to get vdisk info", returnCode, outputJobStatus);
					}

					string imageInfo = (string)outParams["Info"];
					// No info text gives the same result as a disk without a parent.
					if (imageInfo == null)
					{
						return null;
					}

					// e.g. <PROPERTY NAME = 'ParentPath'>
					//          <VALUE>0bb658d9-f3c3-4e8b-907c-ecba8b514a0a.avhd</VALUE>
					//      </PROPERTY>
					XmlDocument doc = new XmlDocument();
					// No resolver, so no external DTDs or entities are fetched while parsing the
					// info text.
					doc.XmlResolver = null;
					doc.LoadXml(imageInfo);

					string parentPathProperty = "ParentPath";
					// Takes the text of the first ParentPath VALUE. Null when there is no such
					// property.
					string xpath = string.Format("//PROPERTY[@NAME = '{0}']/VALUE/child::text()", parentPathProperty);
					XmlNode parentPathNode = doc.SelectSingleNode(xpath);
					return parentPathNode == null ? null : parentPathNode.Value;
				}
			}
		}

		/// <summary>
		/// Call to create a new vhd differencing file.
		/// </summary>
		/// <param name="childVhd"></param>
		/// <param name="parentVhd"></param>
		public static void APICreateDifferencingVHD(string childVhd, string parentVhd)
		{
			EventLog.AlternateLog("MSAPI", string.Format("APICreateDifferencingVHD at '{0}' on '{1}'", childVhd, parentVhd));

			using (ManagementObject imageManagementObject = CreateImagingManagementObject())
			using (ManagementBaseObject inParams = imageManagementObject.GetMethodParameters("CreateDifferencingVirtualHardDisk"))
			{
				inParams["Path"] = childVhd;
				inParams["ParentPath"] = parentVhd;
				using (ManagementBaseObject outParams = imageManagementObject.InvokeMethod("CreateDifferencingVirtualHardDisk", inParams, null))
				{
					ManagementObject outputJob;
					string outputJobStatus;
					uint returnCode = Utility.GetInvokeResult(outParams, imageManagementObject.Scope, out outputJob, out outputJobStatus);

					if (returnCode != 0)
					{
						EventLog.AlternateLog("MSAPI", string.Format("Failed to create difference, error {0}, '{1}'", returnCode, outputJobStatus));
						throw new MSAPIException("Failed to create difference", returnCode, outputJobStatus);
					}
				}
			}
		}

		#endregion
	}
}
