/*
 * Mounts a guest machine's virtual disk that is stored inside backed-up host volumes, by first
 * mounting whichever host volumes hold its files. PerformMount calls GetLatestSnapshotDrive, which
 * may point guestSourceFileName at the newest differencing file of a snapshot chain.
 * FindAndRelinkAvhdToParents then walks that file's parents, mounting each hosting volume through
 * GetMountedPathForHostFile and reconnecting a child to its parent where the stored parent path no
 * longer resolves. Finally the guest disk is mounted and a chosen partition is exposed at
 * MountedDriveLetter. Host drives mounted on the way collect in mountedHostDrives, are persisted
 * through mountedHostDrivesSetting, and are unmounted after the guest.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using WelmeVio.IO;
using WelmeVio.Traverser;
using MountToolLib.Providers;
using MountToolLib.Providers.GuestSnapshot;
using MountToolLib.Providers.VHD;

namespace MountToolLib.Mountables
{
    using WelmeVio.Logging;
    using WelmeVio.Settings;
    using System.Collections.Generic;
    using Path = System.IO.Path;

    /// <summary>
    /// Fields marked Setting carry the persisted state; the live host-drive list is saved only
    /// through its array copy in mountedHostDrivesSetting.
    /// </summary>
    [Serializable, ClassSetting(ClassSectionType.TypeAndFields)]
    public class GuestMountableDrive : BaseMountableDrive, IGetMountedPathForHostFile
    {
        /// <summary>
        /// Volumes of the backed-up host; GetHostMountableForHostedFile searches these to find
        /// which one holds a given path.
        /// </summary>
        [Setting] 
        internal DriveVolumeInfo[] hostVolumes;
        /// <summary>
        /// Array image of mountedHostDrives, written by SaveSettings and read back into the list by
        /// OnDeserialization.
        /// </summary>
        [Setting] 
        IMountableDrive[] mountedHostDrivesSetting;
        /// <summary>
        /// VHD mountable for the guest disk itself, created in PerformMount; while it is null,
        /// DoesStatusReflectReality expects this drive to be unmounted.
        /// </summary>
        [Setting] 
        IVHDMountable guestMountable;
        /// <summary>
        /// Host path of the guest disk, which GetLatestSnapshotDrive may replace with the latest
        /// snapshot file's logical path before the chain is walked.
        /// </summary>
        [Setting] 
        internal string guestSourceFileName;
        [Setting] 
        string guestMachineName;
        [Setting] 
        internal GuestVHDBackupInformation guestMachineInfo;
        /// <summary>
        /// Guest partition picked after the guest disk mounts, exposed at MountedDriveLetter and
        /// unmounted first in PerformUnmount.
        /// </summary>
        [Setting] 
        IMountable partitionToExpose;

        /// <summary>
        /// Host drives mounted or reused for this guest, in the order they were first needed; reuse
        /// goes to the first match.
        /// </summary>
        [NonSetting] 
        List<IMountableDrive> mountedHostDrives;
        /// <summary>
        /// Every file met while walking the differencing chain, each added once.
        /// </summary>
        [NonSetting]
        protected List<WelmeVio.Traverser.Path> vhdLinkList = new List<WelmeVio.Traverser.Path>();
        [NonSetting] 
        internal IBackupLocationProperties backupLocationProperties;

        public override string SourcePath
        {
            // Combines the guest machine GUID with the disk path that
            // VHDBackupHelper.GetRelativePath returns, so the source is tied to the guest machine
            // rather than to a host drive.
            get {return Path.Combine(guestMachineInfo.MachineGUID, GuestRelativePath);}
        }

        string GuestRelativePath
        {
            get {return VHDBackupHelper.GetRelativePath(guestSourceFileName);}
        }
        
        public int GuestSnapshotCount 
        {
            get {return guestMachineInfo.SnapshotCount;}
        }		

        public GuestMountableDrive(DriveVolumeInfo[] hostVolumes, IBackupLocationProperties properties,
            GuestVHDBackupInformation guestMachineInfo, string guestSourceFileName)
            :base(properties)
        {
            // Starts with an empty list and an empty persisted array, so neither SaveSettings nor
            // the first lookup meets null.
            mountedHostDrives = new List<IMountableDrive>();
            this.mountedHostDrivesSetting = new IMountableDrive[0];
            
            this.hostVolumes = hostVolumes;
            this.guestSourceFileName = guestSourceFileName;
            this.guestMachineInfo = guestMachineInfo;
            this.guestMachineName = guestMachineInfo.MachineName;
            this.backupLocationProperties = properties;
        }

        /// <summary>
        /// Fields come back through the base; the live host-drive list is rebuilt later in
        /// OnDeserialization.
        /// </summary>
        public GuestMountableDrive(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public override void OnDeserialization(object sender)
        {
            mountedHostDrives = new List<IMountableDrive>();
            // A missing or empty persisted array leaves the rebuilt list empty.
            if (this.mountedHostDrivesSetting != null)
            {
                if (this.mountedHostDrivesSetting.Length > 0)
                {
                    foreach (IMountableDrive tmpDrive in mountedHostDrivesSetting)
                    {
                        this.mountedHostDrives.Add(tmpDrive);
                    }
                }
            }
            base.OnDeserialization(sender);
        }
       
        protected override void SaveSettings()
        {
            // Copies the live list into the Setting array before the base saves, since the list
            // itself is not persisted.
            if (mountedHostDrives == null)
            {
                mountedHostDrivesSetting = new IMountableDrive[0];
            }
            else
            {
                mountedHostDrivesSetting = mountedHostDrives.ToArray();
            }
            base.SaveSettings();
        }

        public override string OriginalSourceString
        {
            get {return Path.GetFileName(guestSourceFileName);}
        }
        
        public bool HaveHostDrivesWeNeed
        {
            // True when some host volume holds the guest disk path; this builds a MountableDrive
            // object but does not mount it.
            get {return GetHostMountableForHostedFile(guestSourceFileName) != null;}
        }

        public string GetMountedPathForHostFile(string hostFilePath)
        {
            string mountRootPath = null;	
            // Convenience overload that discards the mount root.
            return GetMountedPathForHostFile(hostFilePath, out mountRootPath);
        }    

        /// <summary>
        /// Returns the host file's path inside its mounted host volume, mounting that volume first
        /// if needed. The first tracked drive whose original drive hosted the file is reused. Null
        /// or empty input gives null; a file on none of the host volumes throws
        /// FileNotFoundException.
        /// </summary>
        public string GetMountedPathForHostFile(string hostFilePath, out string mountRootPath)
        {
            EventLog.AlternateLog("GuestMountableDrive", string.Format("Is host file '{0}' already mounted?", hostFilePath));
            mountRootPath = null;
            if (string.IsNullOrEmpty(hostFilePath))
            {
                return null;
            }
            MountableDrive hostMountable = null;
            // DidOriginalDriveHostThisFile matches by drive prefix, or matches every file for a
            // delayed host volume, so the first such drive wins.
            foreach (MountableDrive testMount in mountedHostDrives)
            {
                if (testMount.DidOriginalDriveHostThisFile(hostFilePath))
                {
                    EventLog.AlternateLog("GuestMountableDrive", string.Format("...found"));
                    hostMountable = testMount;
                    // Records the requested file on the reused drive, whose own mount checks that
                    // this file exists on the partition it exposes.
                    hostMountable.DesiredHostedPath = hostFilePath;
                    break;
                }
            }
            
            if (hostMountable == null)
            {
                //This is not mounted as an MountableDrive - we therefore make this the first option:
                EventLog.AlternateLog("GuestMountableDrive", "...not found - create new mountable");
                hostMountable = GetHostMountableForHostedFile(hostFilePath);
                if (hostMountable == null)
                {
                    // No host volume of the backup holds the file.
                    throw new FileNotFoundException(MountableDrive.lsExFileNotFound, hostFilePath);
                }
                mountedHostDrives.Add(hostMountable);
                OnDataChanged();
            }
            // A drive taken from the list may have been unmounted since, so it is remounted here.
            if (!hostMountable.IsMounted)
            {
                EventLog.AlternateLog("GuestMountableDrive", "...mounting");
                SafeMount(hostMountable);
                OnDataChanged();
            }
            // The cast is needed because MountableDrive implements ExposedPath only explicitly.
            mountRootPath = ((IMountable)hostMountable).ExposedPath;
            // Appends the file's path as returned by VHDBackupHelper.GetRelativePath to the
            // mounted volume's root.
            return Path.Combine(mountRootPath, VHDBackupHelper.GetRelativePath(hostFilePath));
        }

        protected GuestSnapshotDriveInfo GetLatestSnapshotDrive()
        {
            GuestSnapshotDriveInfo latestSnapshotDrive = null;	
            // Only a guest file that VHDBackupHelper.IsVhd accepts is looked up in the snapshot
            // information; any other file returns null at once.
            if (VHDBackupHelper.IsVhd(guestSourceFileName))
            {
                EventLog.AlternateLog("GuestMountableDrive", string.Format("GetLatestSnapshotDrive for '{0}'", this.guestSourceFileName));
                try
                {
                    // Any exception while reading snapshot information is logged and swallowed
                    // below, so the mount goes on with the unchanged guestSourceFileName.
                    GuestSnapshotInformation guestSnapshotInfo = guestMachineInfo.GetGuestSnapshotInformation(this);
                                                
                    if (guestSnapshotInfo != null)
                    {
                        latestSnapshotDrive = guestSnapshotInfo.GetLatestForDrive(this.guestSourceFileName);
                    }
                    if (latestSnapshotDrive != null)
                    {
                        EventLog.AlternateLog("GuestMountableDrive", string.Format("... found at '{0}'", latestSnapshotDrive.LogicalPath));
                        //We are mounting a snapshot chain, so use the latest target drive instead
                        this.guestSourceFileName = latestSnapshotDrive.LogicalPath;
                        OnDataChanged();
                    }
                }
                catch (Exception ex)
                {
                    EventLog.AlternateLog("GuestMountableDrive", ex.ToString());
                }
                if (latestSnapshotDrive == null)
                {
                    EventLog.AlternateLog("GuestMountableDrive", "... NOT found");
                }
            }
            return latestSnapshotDrive;                        
        }

        /// <summary>
        /// Ignores null or empty paths and skips paths the list already contains.
        /// </summary>
        void AddToVhdLinkList(string filePath)
        {
            if (!string.IsNullOrEmpty(filePath))
            {
                WelmeVio.Traverser.Path tmpPath = new WelmeVio.Traverser.Path(filePath);
                if (!vhdLinkList.Contains(tmpPath))
                {
                    vhdLinkList.Add(tmpPath);
                }
            }
        }
        
        protected void FindAndRelinkAvhdToParents(string guestSourceFileName, GuestSnapshotDriveInfo latestSnapshotDrive)
        {
            IVHDMountable vhdInterface = MountToolConfiguration.CreateVHDMountable(this.TaskId);
            // Walks from the field this.guestSourceFileName, which GetLatestSnapshotDrive may have
            // redirected.
            string currentFileToMount = this.guestSourceFileName;
            // Null on the first pass, so the starting file is never reconnected to anything.
            string lastFileToMount = null;
            GuestSnapshotDriveInfo snapshot = latestSnapshotDrive;
            
            //Purpose: Look at the current differencing avhd, and try to find its parents.
            //Keep repeating until there are no more parents, taking into account weird ways of configuring the parent.
            //Step 1: Always use the getmounted path, as the parents might be mounted for snapshots test!

            do
            {
                EventLog.AlternateLog("GuestMountableDrive", string.Format("Finding and relinking '{0}'", currentFileToMount));
                // Set by each GetMountedPathForHostFile call; the inner loop judges whether a
                // parent lies inside this mounted host volume.
                string hostRootPath;
                // Maps the file into its mounted host volume, mounting it if needed; this throws
                // FileNotFoundException when no host volume holds the file.
                currentFileToMount = GetMountedPathForHostFile(currentFileToMount, out hostRootPath);
                AddToVhdLinkList(currentFileToMount);
                
                if (lastFileToMount != null)
                {
                    //We have found, or fixed, the last avhd's parent here, so re-link it
                    try
                    {
                        // Points the child found on the previous pass at this parent's mounted
                        // path; any failure is rethrown as InvalidVHDException.
                        vhdInterface.Reconnect(lastFileToMount, currentFileToMount);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidVHDException("Unable to fix the vhd chain for the specified volume - maybe the avhd is in a newer format that this computer cannot read?", ex);
                    }
                }
                // A base disk ends the walk; a guest without snapshots returns here on the first
                // pass, once its host volume is mounted.
                if (VHDBackupHelper.IsVhd(currentFileToMount))
                {
                    //The current file is a normal vhd, so there are no more parents to find 
                    //(as long as the avhd is located in the same path, which should always be the case)                    
                    return;
                }
                do
                {
                    //Step 2: Get the parent of this avhd to store as the last vhd to be mounted, as this is either a snapshot revert point or something aaaaaaargh
                    lastFileToMount = currentFileToMount;
                    AddToVhdLinkList(currentFileToMount);
                    
                    EventLog.AlternateLog("GuestMountableDrive", string.Format("Getting parent for '{0}'", currentFileToMount));
                    // The parent path recorded in the differencing file; null means it could not
                    // be resolved.
                    currentFileToMount = vhdInterface.GetParent(currentFileToMount); 
                    
                    // The snapshot is advanced in step with the file chain, so when GetParent
                    // returns null its LogicalPath is the parent at the same depth.
                    if (snapshot != null)
                    {
                        //We get the parent from the snapshots
                        snapshot = snapshot.SnapshotParent;
                    }
                    if (currentFileToMount == null)
                    {
                        //We need to relink the avhd, as the parent can't be found
                        EventLog.AlternateLog("GuestMountableDrive", "... failed via the vhd itself");
                        if (snapshot == null || string.IsNullOrEmpty(snapshot.LogicalPath))
                        {
                            EventLog.AlternateLog("GuestMountableDrive", "... failed via xml");
                            throw new InvalidVHDException("Unable to fix the vhd chain for the specified volume - parent not found");
                        }
                        //Step 3: Update the avhd, and get the same file from the corresponding snapshot (as it's often located on the wrong volume in the avhd)
                        currentFileToMount = snapshot.LogicalPath;
                    }
                    EventLog.AlternateLog("GuestMountableDrive", string.Format("... got parent '{0}'", currentFileToMount));
                    // For a volume GUID path, a mount point of that volume equal to hostRootPath
                    // (case and trailing backslashes ignored) takes the place of its root, e.g.
                    // \\?\Volume{x}\VMs\a.avhd becomes M:\VMs\a.avhd when that volume is mounted
                    // at M:\.
                    if (currentFileToMount.StartsWith("\\\\?\\Volume"))
                    {
                        foreach (string tmpMountPoint in Volume.GetVolumeMountPoints(Path.GetPathRoot(currentFileToMount)))
                        {
                            string tmpCompareMountPoint = tmpMountPoint.TrimEnd('\\').ToLower();

                            if (tmpCompareMountPoint == hostRootPath.TrimEnd('\\').ToLower())
                            {                                
                                currentFileToMount = Path.Combine(hostRootPath, currentFileToMount.Replace(Path.GetPathRoot(currentFileToMount), "").Trim('\\'));
                                EventLog.AlternateLog("GuestMountableDrive", string.Format("... fixed parent to '{0}'", currentFileToMount));
                                break;
                            }
                        }
                    }
                    // A parent that is missing or lies outside the current host root
                    // (case-insensitive prefix) leaves the inner loop; the outer loop then mounts
                    // its host volume and reconnects the child to it.
                    if ((!File.Exists(currentFileToMount)) || (!currentFileToMount.ToLower().StartsWith(hostRootPath.ToLower())))
                    {   //The parent doesn't exist
                        EventLog.AlternateLog("GuestMountableDrive", "... parent doesn't exist, we need to relink");
                        AddToVhdLinkList(currentFileToMount);
                        break;
                    }
                    if (VHDBackupHelper.IsVhd(currentFileToMount))
                    {   //The vhd has been found, the chain ends here
                        EventLog.AlternateLog("GuestMountableDrive", "... this is a vhd, we're done");
                        AddToVhdLinkList(currentFileToMount);
                        // Null ends the outer loop too; no reconnect is needed because this parent
                        // already resolved.
                        currentFileToMount = null;
                        break;
                    }
                } while (!VHDBackupHelper.IsVhd(currentFileToMount));
            } while (currentFileToMount != null);            
        }

        protected override void PerformMount()
        {
            //Step 1: Look at the guestMountableDrive's own guestMachineFile and see if it is a snapshot, and if so, find the real backup drive
            //This might take a long time btw :(

            GuestSnapshotDriveInfo latestSnapshotDrive = GetLatestSnapshotDrive();

            // After this, every file of the chain sits on a mounted host volume and links to its
            // parent.
            FindAndRelinkAvhdToParents(guestSourceFileName, latestSnapshotDrive);
            
            //Step 4: Make the actual mount of the currently updated avhd itself                  
            try
            {
                // The guest disk is mounted from its path inside the mounted host volume, not by
                // its original host path.
                this.guestMountable = MountToolConfiguration.CreateVHDMountable(this.TaskId);
                this.guestMountable.SourcePath = this.GetMountedPathForHostFile(this.guestSourceFileName);
                this.guestMountable.MountViaDifferencingVhd = false;
                OnDataChanged();	
                this.guestMountable.Mount();
                OnDataChanged();
                //Step 5: Expose the actual mount to the guest also. This might be found via partitioninfo info from the guestMountableDrive.
                
                int selectedVolumeIndex;
                // When HandleMultiVolumes returns true, this returns with the guest disk mounted
                // but no partition exposed.
                if(HandleMultiVolumes(guestMountable.MountableVolumes, out selectedVolumeIndex))
                {
                    return;
                }
                // Array.Find gives null when no mountable volume has the selected partition index.
                this.partitionToExpose = Array.Find(this.guestMountable.MountableVolumes, delegate(IMountablePartition volume) { return volume.PartitionIndex == selectedVolumeIndex; });
                this.partitionToExpose.ExposedPath = this.MountedDriveLetter.Path;
                OnDataChanged();
                this.partitionToExpose.Mount();
                OnDataChanged();		
            }
            catch
            {
                // Any failure calls Unmount to release what was mounted so far, then rethrows the
                // original exception.
                Unmount();
                throw;
            }	
        }
        
	
        protected override void PerformUnmount()
        {
            // Releases in the reverse order of mounting: partition, guest disk, then host drives;
            // the null checks let a partly finished mount be undone.
            if (this.partitionToExpose != null)
            {
                this.partitionToExpose.Unmount();
                OnDataChanged();
            }
            if (this.guestMountable != null)
            {
                this.guestMountable.Unmount();
                OnDataChanged();
            }
            // A null list is treated as empty.
            List<IMountableDrive> mountedHostDrives = this.mountedHostDrives;
            if (mountedHostDrives == null)
            {
                mountedHostDrives = new List<IMountableDrive>();
            }
            foreach (IMountableDrive hostMountable in mountedHostDrives)
            {               
                // SafeUnmount forwards any multiple-volume prompt from the host drive while it
                // unmounts.
                SafeUnmount(hostMountable);
                OnDataChanged();
            }
        }
	
        public override bool DoesStatusReflectReality()
        {
            // With no guest mountable created, the status is consistent only when this drive
            // reports itself unmounted.
            if (this.guestMountable == null)
            {
                return !IsMounted;
            }
            else
            {
                guestMountable.EnsureStatusReflectsReality();
                return guestMountable.IsMounted == this.IsMounted;
            }
        }
	
        MountableDrive GetHostMountableForHostedFile(string hostedFilename)
        {
            // Returns null for an empty path or when VHDBackupInformation.GetVolumeForPath finds
            // no host volume containing it.
            if (string.IsNullOrEmpty(hostedFilename))
            {
                return null;
            }
            DriveVolumeInfo matchingVolume = VHDBackupInformation.GetVolumeForPath(this.hostVolumes, hostedFilename);
            if (matchingVolume == null)
            {                
                return null;
            }
            return GetHostMountable(matchingVolume, hostedFilename);
        }
	
        MountableDrive GetHostMountable(DriveVolumeInfo hostDriveInfo, string hostedPath)
        {
            // Builds an unmounted drive that carries the hosted path it must contain and this
            // drive's TaskId.
            return new MountableDrive(hostDriveInfo, properties, hostedPath) {TaskId = TaskId};
        }

        void SafeMount(IMountableDrive newMountable)
        {
            // The forwarding handler is attached only for the length of the mount; finally removes
            // it even when the mount throws.
            newMountable.HandleMultipleVolumes += GuestMountableDrive_HandleMultipleVolumes;
            try
            {
                newMountable.Mount();
            }
            finally
            {
                newMountable.HandleMultipleVolumes -= GuestMountableDrive_HandleMultipleVolumes;
            }
        }

        void SafeUnmount(IMountableDrive mountable)
        {
            mountable.HandleMultipleVolumes += GuestMountableDrive_HandleMultipleVolumes;
            try
            {
                mountable.Unmount();    
            }
            finally
            {
                mountable.HandleMultipleVolumes -= GuestMountableDrive_HandleMultipleVolumes;
            }            
        }

        void GuestMountableDrive_HandleMultipleVolumes(object sender, MultipleVolumesEventArgs args)
        {
            // Passes a host drive's multiple-volume prompt on to this drive's own
            // HandleMultipleVolumes handlers.
            OnHandleMultipleVolumes(args);
        }
    }
}
