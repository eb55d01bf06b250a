/*
 * A backed-up host volume mounted from its VHD, optionally through a snapshot of the backup
 * location. PerformMount mounts the snapshot from GetSnapshotMountable, then tries candidate VHD
 * paths in turn: the paths listed by a DelayedHostDriveVolumeInfo, otherwise the single
 * OriginalVhdPath. Each candidate is mounted, a partition chosen and exposed, and the first one
 * that holds desiredHostedPath (or any, when none is set) is kept. A rejected or failing candidate
 * is unmounted before the next; if none is kept the snapshot is released and an exception thrown.
 * PerformUnmount releases partition, VHD, then snapshot, and GuestMountableDrive uses these drives
 * to reach guest disk files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using WelmeVio.Globalization;
using WelmeVio.IO;
using MountToolLib.Providers.Mountable;
using MountToolLib.Providers.VHD;

namespace MountToolLib.Mountables
{
    using WelmeVio.Logging;
    using WelmeVio.Settings;
    using Path = System.IO.Path;

    [Serializable,ClassSetting(ClassSectionType.TypeAndFields)]
    public class MountableDrive : BaseMountableDrive, IMountable
    {
        [LocalizedSetting] 
        internal static string lsExFileNotFound = "One or more of the required guest files is not available in the backup.";
                        
        [Setting] 
        protected DriveVolumeInfo originalVolumeInfo;
        [Setting] 
        protected IVHDMountable hostMountable;
        [Setting] 
        protected ISnapshotMountable snapshotMountable;
        /// <summary>
        /// When set, a candidate VHD is kept only if this file exists on its exposed partition.
        /// </summary>
        [Setting] 
        protected string desiredHostedPath;        
        //If we ask for a specific guest we can pass along that info...
        [Setting] 
        protected IMountable partitionToExpose;

        // Static constructor to load up localizable strings.
        static MountableDrive()
        {
            LocalizedSettings.Load(typeof (MountableDrive));
        }

        public string DesiredHostedPath
        {
            get { return desiredHostedPath; }
            set { desiredHostedPath = value; }
        }
	
        public DriveLetter OriginalHostDrive
        {
            get {return originalVolumeInfo.Drive;}
        }
	
        public override string SourcePath
        {
            get {return OriginalVhdPath;}
        }
	
        public string OriginalVhdPath
        {
            get {return originalVolumeInfo.LogicalPath;}
        }
	
        public override string OriginalSourceString
        {
            get {return originalVolumeInfo.ToString();}
        }
	
		private bool LookingForSpecificPathOnVolume
		{
			// True when a hosted path was requested, which makes PerformMount check each candidate
			// for that file.
			get {return !string.IsNullOrEmpty(this.desiredHostedPath);}
		}

		public string SnapshotExposedPath 
		{
			get 
			{
				// Null until PerformMount has created a snapshot mountable.
				if (this.snapshotMountable == null) 
                    return null; 
				return this.snapshotMountable.ExposedPath;
			}
		}
			
		string IMountable.ExposedPath
		{
            get 
            {
                // Prefers the exposed path of the first mountable volume, then falls back to
                // MountedDriveLetter, and gives null when both are missing.
                if (hostMountable                           != null // hostMountable is present
                    && hostMountable.MountableVolumes.Length > 0    // there are volumes
                    && !string.IsNullOrEmpty(hostMountable.MountableVolumes[0].ExposedPath)) // not empty string
                {   // we prefer the VHDmountable exposed path, as it may have been updated by the mountool service
                    return hostMountable.MountableVolumes[0].ExposedPath;
                }
                // otherwise let's use the mounteddriveletter
                if (MountedDriveLetter == null)
                {
                    return null;
                }

                return MountedDriveLetter.Path;
            }
            // The setter always throws; callers set MountedDriveLetter instead.
            set { throw new NotSupportedException("Can't set the exposed path of a MountableDrive - set MountedDriveLetter instead");}

		}

        public MountableDrive(DriveVolumeInfo originalVolumeInfo, IBackupLocationProperties properties) 
            : base(properties)
        {
            this.originalVolumeInfo = originalVolumeInfo;
        }
            
        public MountableDrive(DriveVolumeInfo originalVolumeInfo, IBackupLocationProperties properties, string desiredHostedPath)
            :this(originalVolumeInfo, properties)
        {
            this.desiredHostedPath = desiredHostedPath;
        }

        public MountableDrive(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public bool DidOriginalDriveHostThisFile(string hostFilePath)
        {
            // A delayed host volume claims every file, since its real VHD is only chosen at mount
            // time.
            if (this.originalVolumeInfo is DelayedHostDriveVolumeInfo)
            {
                return true;
            }
            // Case-insensitive prefix test against the original drive; if the drive string were
            // "D:", "d:\VMs\g.vhd" would match.
            return hostFilePath.ToUpper().StartsWith(this.originalVolumeInfo.Drive.Drive.ToUpper());
        }       
	
        protected override void PerformMount()
        {
            snapshotMountable = GetSnapshotMountable();
            OnDataChanged();
            // When a snapshot exists it is mounted first, so each candidate path can be translated
            // into it.
            if (snapshotMountable != null)
            {
                snapshotMountable.Mount();	
                OnDataChanged();
            }

            List<string> vhdPaths = new List<string>();
            if (this.originalVolumeInfo is DelayedHostDriveVolumeInfo)
            {
                //If we're dealing with a delayedHost (i.e. bootvol in Hyper-V) then we'll try all the paths from that delayed volume one-by-one
                vhdPaths.AddRange(((DelayedHostDriveVolumeInfo)this.originalVolumeInfo).VhdsToTry);
            }
            else
            {
                vhdPaths.Add(this.OriginalVhdPath);
            }
            Exception mountFail = null;
            int selectedVolumeIndex;
            
            // Each candidate gets a fresh VHD mountable; the loop stops at the first accepted one.
            foreach (string vhdPath in vhdPaths)
            {
                hostMountable = MountToolConfiguration.CreateVHDMountable(this.TaskId);
                if (snapshotMountable != null)
                {

                    // Paths are read through the snapshot, and a differencing VHD is used when the
                    // snapshot is not client-accessible.
                    hostMountable.SourcePath = snapshotMountable.TranslatePath(vhdPath);
                    hostMountable.MountViaDifferencingVhd = !snapshotMountable.IsClientAccessible;
                }
                else
                {
                    hostMountable.SourcePath = vhdPath;
                    hostMountable.MountViaDifferencingVhd = false;
                }
                OnDataChanged();

                try
                {
                    hostMountable.Mount();
                    OnDataChanged();
                    
                    // When HandleMultiVolumes returns true, this returns at once, leaving the VHD
                    // and any snapshot mounted with no partition exposed.
                    if(HandleMultiVolumes(hostMountable.MountableVolumes, out selectedVolumeIndex))
                    {
                        return;
                    }

                    this.partitionToExpose = Array.Find(hostMountable.MountableVolumes, delegate(IMountablePartition volume) { return volume.PartitionIndex == selectedVolumeIndex; });

                    // The partition's exposed path is set only when a drive letter was assigned.
                    if (MountedDriveLetter != null)
                    {
                        partitionToExpose.ExposedPath = this.MountedDriveLetter.Path;
                        OnDataChanged();
                    }
                    this.partitionToExpose.Mount();
                    OnDataChanged();
                    if (!LookingForSpecificPathOnVolume || File.Exists(Path.Combine(this.partitionToExpose.ExposedPath, VHDBackupHelper.GetRelativePath(this.desiredHostedPath))))
                    {
                        break; // Well done, we're done!
                    }
                }
                catch (Exception ex)
                {
                    // Only the last failure is kept; later cleanup still runs and the next
                    // candidate is tried.
                    mountFail = ex;
                }
                // We failed, unmount all of the attempted mounts and go to the next VHD Path, if there are any
                try
                {
                    // Cleanup errors are ignored so that the remaining candidates are still tried.
                    partitionToExpose.Unmount();
                }
                catch
                {
                }
                try
                {
                    hostMountable.Unmount();
                }
                catch
                {
                }
                // Null marks the candidate as rejected, and after the loop it means none was
                // accepted.
                hostMountable = null;
                OnDataChanged();
            }
            // hostMountable is non-null here only if a candidate was accepted. Otherwise the
            // snapshot is released and the last mount error is rethrown, or FileNotFoundException
            // is thrown when no candidate held the desired file.
            if (hostMountable == null)
            {
                if (snapshotMountable != null)
                {
                    snapshotMountable.Unmount();
                    OnDataChanged();
                }
                if (mountFail != null)
                {
                    throw new InvalidVHDException(mountFail.Message, mountFail);
                }
                throw new FileNotFoundException(lsExFileNotFound, desiredHostedPath);
            }
            // The volume label is taken from the original volume; failure to set it does not fail
            // the mount.
            if (MountedDriveLetter != null && MountedDriveLetter != DriveLetter.None)
            {
                string driveName = this.originalVolumeInfo.MountedVolumeLabel;
                try
                {
                    Drive.SetDriveLabel(MountedDriveLetter.Letter, driveName);
                }
                catch
                {
                }
            }
        }

        protected override void PerformUnmount()
        {
            // Unmounts the partition, then the VHD, then the snapshot last, because the VHD may be
            // read through it.
            partitionToExpose.Unmount();
            hostMountable.Unmount();
            OnDataChanged();
            if (snapshotMountable != null)
            {
                snapshotMountable.Unmount();
            }
        }
	
        public override bool DoesStatusReflectReality()
        {
            // A snapshot whose mounted state differs from this drive already makes the status
            // inconsistent.
            if (this.snapshotMountable != null)
            {
                snapshotMountable.EnsureStatusReflectsReality();
                if (snapshotMountable.IsMounted != this.IsMounted)
                {
                    return false;
                }
            }
            // With no VHD mountable, the status is consistent only when this drive reports itself
            // unmounted.
            if (hostMountable == null)
            {
                return !IsMounted;
            }
            else
            {
                hostMountable.EnsureStatusReflectsReality();
                return hostMountable.IsMounted == this.IsMounted;
            }
        }
    }
}
