using System;
using System.Collections.Generic;
using System.Collections;
using WelmeVio.Commands.Remoting;
using WelmeVio.HelperApplications;
using WelmeVio.IO;
using WelmeVio.IO.Remoting;
using MountToolLib.Mountables;
using MountToolLib.Providers.Naming;
using MountToolLib.Providers.Network;
using MountToolLib.Providers.SystemBackup;
using MountToolLib.Providers.VHD;
using MountToolLib.Providers.VSS;
using WelmeVio.Settings;
using System.Runtime.Serialization;
using System.Security.Principal;

namespace MountToolLib.Services
{
    /// <summary>
    /// Manages mounting and listing BackupAssist snapshots and exposes supporting UI services.
    /// </summary>
    [Serializable, ClassSetting(ClassSectionType.User)]
    public class MountToolUIServiceUsingSystemBackupInformation : SettingsBase, IMountToolUIService, IDataChangedActor
    {
        /// <summary>
        /// Zero or negative means no limit. Only a positive value triggers the sort and the early
        /// stop when listing backups.
        /// </summary>
        private int maxRestorePoints;
        /// <summary>
        /// Gets or sets the maximum number of restore points to find for a given drive letter.
        /// A value of 0 will give you all of them.
        /// </summary>
        public int MaxRestorePoints
        {
            get { return maxRestorePoints; }
            set { maxRestorePoints = value; }
        }

        /// <summary>
        /// Only this list and mountablesService are persisted. Init rebuilds mountList from it, and
        /// SaveSettings copies mountList back into it.
        /// </summary>
        [Setting]
        private ArrayList mounts;
        /// <summary>
        /// Gets a list of the current mounts.
        /// </summary>
        public List<IMountableDrive> CurrentMountList
        {
            // Returns a copy, so callers that change the list do not change the tracked mounts.
            get { return new List<IMountableDrive>(mountList.Values); }
        }
        private Dictionary<Guid, IMountableDrive> mountList;

        VSSSnapshotInformation vssInfo;

        /// <summary>
        /// Reserve drive letters which will not be mounted on by subsequent calls to Mount() with drives that have been auto assigned a drive letter.
        /// Either a single SetReservedDriveLetters(), or ClearReservedDriveLetters() must be called per instance of this class.
        /// </summary>
        public void SetReservedDriveLetters(params DriveLetter[] reservedLetters)
        {
            reservedDriveLetters.Clear();
            reservedDriveLetters.AddRange(reservedLetters);
        }

        /// <summary>
        /// Clear any previously set reserved drive letters.
        /// Either a single SetReservedDriveLetters(), or ClearReservedDriveLetters() must be called per instance of this class.
        /// </summary>
        public void ClearReservedDriveLetters()
        {
            reservedDriveLetters.Clear();
        }

        List<DriveLetter> reservedDriveLetters = new List<DriveLetter>();

        /// <summary>
        /// Returns a list of all drive letters that are currently unassigned
        /// </summary>
        public List<DriveLetter> GetAvailableDriveLetters()
        {
            return GetAvailableDriveLetters(false);
        }

        /// <summary>
        /// Returns a list of all drive letters that are currently unassigned, excluding those that have been reserved.
        /// </summary>
        public List<DriveLetter> GetUnreservedAvailableDriveLetters()
        {
            return GetAvailableDriveLetters(true);
        }

        /// <summary>
        /// Free letters come back as strings. Empty entries are skipped, and only the first
        /// character of each is kept.
        /// </summary>
        protected List<DriveLetter> GetAvailableDriveLetters(bool excludeReserved)
        {
            List<DriveLetter> freeList = new List<DriveLetter>();
            foreach (string s in Volume.GetFreeDriveLetters(Volume.DriveLetterTypes.Primary))
            {
                if (!string.IsNullOrEmpty(s))
                {
                    DriveLetter letter = new DriveLetter(s[0]);
                    if (!excludeReserved || !reservedDriveLetters.Contains(letter))
                    {
                        freeList.Add(letter);
                    }
                }
            }
            return freeList;
        }

        /// <summary>
        /// RefreshVSSInfo runs before settings load, so when it throws the instance is never built
        /// and saved mounts are not touched.
        /// </summary>
        public MountToolUIServiceUsingSystemBackupInformation()
        {
            this.mountablesService = new MountablesService();
            RefreshVSSInfo();

            LoadSettings();

            // Releasing orphans reports data changes to MountToolUIService.Instance, which is this
            // service while it is being built as the shared one.
            MountToolUIService.Building(this);
            this.Init();
        }

        /// <summary>
        /// Init runs later, from OnDeserialization.
        /// </summary>
        public MountToolUIServiceUsingSystemBackupInformation(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            RefreshVSSInfo();
        }

        public override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            this.Init();
        }

        private void Init()
        {
            bool changed = false;
            // The list is rebuilt only on the first Init of an instance. Mounts that no longer
            // report as mounted are dropped, and that change is saved.
            if (mountList == null)
            {
                mountList = new Dictionary<Guid, IMountableDrive>();
                if (mounts != null)
                {
                    foreach (IMountableDrive md in mounts)
                    {
                        md.EnsureStatusReflectsReality();
                        if (md.IsMounted)
                            mountList.Add(md.TaskId, md);
                        else
                            changed = true;
                    }
                }
            }
            {
                List<Guid> listKeys = new List<Guid>(mountList.Keys);
                // CheckClients runs on every Init, even when nothing was rebuilt; it returns false
                // when it unmounted orphans, which must then be saved.
                changed |= !mountablesService.CheckClients(listKeys);
                if (changed)
                {
                    this.SaveSettings();
                }
            }
        }

        protected void SaveSettings()
        {
            // A new list is built each time, so the persisted mounts match mountList exactly.
            mounts = new ArrayList();
            if (mountList != null)
            {
                foreach (IMountableDrive o in mountList.Values)
                    mounts.Add(o);
            }
            base.SaveSettings();
        }

        private void RefreshVSSInfo()
        {
            bool canProceed = true;

            try
            {
                vssInfo = new VSSSnapshotInformation();

                bool isElevatedSplit = false;
                try
                {
                    // If the session state cannot be read, it is treated as not split and no
                    // service check is made.
                    isElevatedSplit = StartProcess.IsElevatedSplitSession;
                }
                catch
                { }
                if (isElevatedSplit)
                {
                    // If you are not the default administrator, and the BackupAssist Service is not started then these commands will not have access to the
                    // restore points.
                    try
                    {
                        canProceed = VolumeRemotingProxy.GetInstance().CheckIsAlive();
                    }
                    catch
                    {
                        canProceed = false;
                    }
                }
            }
            catch (Exception)
            {
                // An exception from VSSSnapshotInformation occurs when no restore points exist for the machine that
                // is running this tool.
                canProceed = false;
            }

            // Any failure above ends here, so callers get a NotSupportedException.
            if (!canProceed)
            {
                throw new NotSupportedException("This tool requires the BackupAssist Service to be running, unless it is run as the default administrator account or UAC is turned off, otherwise it is not currently capable of making drive letters available to your login session.");
            }
        }

        /// <summary>
        /// Returns a list of local drives that have snapshots available.
        /// </summary>
        /// <param name="searchRemovableMedia">If this is true Restore points stored on removable disks will also be enumerated.</param>
        public virtual List<DriveLetter> GetLocalDrivesWithSnapshots(bool searchRemovableMedia)
        {
            // Refreshed on each call so that newly created restore points are seen.
            RefreshVSSInfo();
            List<DriveLetter> ret = vssInfo.GetDevicePathsWithImages();
            if (searchRemovableMedia)
            {
                bool needsSort = false;
                foreach (DriveLetter dl in VHDBackupHelper.GetRemovableDrivesWithImages())
                {
                    if (!ret.Contains(dl))
                    {
                        ret.Add(dl);
                        needsSort = true;
                    }
                }
                // Sorting is only needed when removable drives were appended after the VSS list.
                if (needsSort)
                    ret.Sort();
            }
            return ret;
        }

        public void Mount(IMountableDrive driveDetails)
        {
            // A second mount with the same TaskId keeps the entry already tracked.
            if (!mountList.ContainsKey(driveDetails.TaskId))
            {
                mountList.Add(driveDetails.TaskId, driveDetails);
            }
            // Saved before mounting so the entry is persisted even if Mount throws. It is saved
            // again afterwards to record the result.
            SaveSettings();

            // The handler is attached only for this call. Removing it with a new delegate works
            // because delegates compare by target and method.
            driveDetails.HandleMultipleVolumes += new EventHandler<MultipleVolumesEventArgs>(UIService_HandleMultipleVolumes);
            try
            {
                driveDetails.Mount();
            }
            finally
            {
                driveDetails.HandleMultipleVolumes -= new EventHandler<MultipleVolumesEventArgs>(UIService_HandleMultipleVolumes);
            }
            SaveSettings();
        }

        public void DataChangedAction()
        {
            this.SaveSettings();
        }

        public void Unmount(IMountableDrive driveDetails)
        {
            driveDetails.HandleMultipleVolumes += new EventHandler<MultipleVolumesEventArgs>(UIService_HandleMultipleVolumes);
            try
            {
                driveDetails.Unmount();
            }
            finally
            {
                driveDetails.HandleMultipleVolumes -= new EventHandler<MultipleVolumesEventArgs>(UIService_HandleMultipleVolumes);
            }
            // Reached only if Unmount did not throw, so a failed unmount stays tracked.
            mountList.Remove(driveDetails.TaskId);
            SaveSettings();
        }

        void UIService_HandleMultipleVolumes(object sender, MultipleVolumesEventArgs args)
        {
            OnHandleMultipleVolumes(args);
        }

        public event EventHandler<MultipleVolumesEventArgs> HandleMultipleVolumes;

        protected virtual void OnHandleMultipleVolumes(MultipleVolumesEventArgs a)
        {
            EventHandler<MultipleVolumesEventArgs> ha = HandleMultipleVolumes;
            if (ha != null)
            {
                ha(this, a);
            }
        }

        /// <summary>
        /// Gets a list of backups available in a given path 
        /// </summary>
        /// <param name="path">Must be a valid Path to the base of a BackupAssist Snapshot.
        /// Specific snapshots can be found by specifying the path to a snapshot (.../YYYY-NN-NN NNNN)
        /// or for hyper v, then to a single VM within the snapshot, you must call GetAvailableBackups() again,
        /// Using the returned child snapshots path (ie.../YYYY-NN-NN NNNN/VM_Name).
        /// Where YYYY=Year, NN=two digit month or day, and NNNN=time snapshot exists in.</param>
        /// <param name="numBackupsNotChecked">Returns the number of skipped restore points due to the MaximumRestorePoints property being set.</param>
        public List<IBackupInformation> GetAvailableBackups(string path, SnapshotTypes types, out int numBackupsNotChecked)
        {
            // if it is already mapped to a clustered path (ie. clone target)
            // then strip the base path
            if (path.Contains("WindowsImageBackup"))
            {
                // Cuts everything from the first match, e.g. "\\srv\share\WindowsImageBackup\PC1"
                // becomes "\\srv\share\". The match is case-sensitive.
                path = path.Substring(0, path.IndexOf("WindowsImageBackup"));
            }
            SimplePathBackupInformation spi = new SimplePathBackupInformation(path);
            return this.GetBackupInformationFromBackupLocationProperties(types, spi.Backups, out numBackupsNotChecked);
        }

        /// <summary>
        /// Gets a list of backups available on a given drive letter 
        /// </summary>
        /// <param name="numBackupsNotChecked">Returns the number of skipped restore points due to the MaximumRestorePoints property being set.</param>
        public List<IBackupInformation> GetAvailableBackups(DriveLetter drive, SnapshotTypes types, out int numBackupsNotChecked)
        {
            List<IBackupLocationProperties> restorePoints = vssInfo.GetRestorePoints(drive);
            // With no VSS restore points, the drive root is scanned as a plain path instead.
            if (restorePoints.Count == 0)
                return GetAvailableBackups(drive.Path, types, out numBackupsNotChecked);
            else
                return GetBackupInformationFromBackupLocationProperties(types, restorePoints, out numBackupsNotChecked);
        }

        private List<IBackupInformation> GetBackupInformationFromBackupLocationProperties(SnapshotTypes types, List<IBackupLocationProperties> restorePoints, out int numBackupsNotChecked)
        {
            Dictionary<string, SystemBackupInformation> BackupInformationLists = new Dictionary<string, SystemBackupInformation>();
            List<IBackupInformation> ret = new List<IBackupInformation>();
            // Starts at the total and drops by one per point visited, so after an early break it
            // holds the points never looked at.
            numBackupsNotChecked = restorePoints.Count;
            if (MaxRestorePoints > 0)
            {
                // Sorted in reverse comparer order, so the limit keeps the points that sort last.
                restorePoints.Sort(new BackupLocationPropertiesComparer());
                restorePoints.Reverse();
            }
            foreach (IBackupLocationProperties props in restorePoints)
            {
                // The null character separates the parts so that different machine and path pairs
                // cannot join into the same key.
                string key = string.Format("{0}\0{1}", props.OriginatingMachine, props.BackupPath);
                SystemBackupInformation sbi;
                if (BackupInformationLists.ContainsKey(key))
                {
                    sbi = BackupInformationLists[key];
                }
                else
                {
                    sbi = new SystemBackupInformation(props);
                    BackupInformationLists.Add(key, sbi);
                }
                numBackupsNotChecked--;
                if (IncludeSnapshot(types, sbi.HasWriter(VSSWriter.HyperV)))
                {
                    // strip unwanted, or empty guests
                    IBackupInformation binfo = sbi.GetBackupInformation();
                    // Guest presence is passed as the Hyper-V flag, so a Hyper-V backup with no
                    // guests is kept only when non-Hyper-V types are requested.
                    if (IncludeSnapshot(types, binfo.AvailableGuests.Length > 0))
                    {
                        ret.Add(binfo);
                        if (maxRestorePoints > 0 && ret.Count >= MaxRestorePoints)
                            break;
                    }
                }
            }
            return ret;
        }

        public static bool IncludeSnapshot(SnapshotTypes types, bool isHyperV)
        {
            // Each kind is kept only when its flag is set, so types with neither flag always give
            // false.
            bool dontIncludeHyperV = !((types & SnapshotTypes.HyperV) == SnapshotTypes.HyperV);
            bool dontIncludeNonHyperV = !((types & SnapshotTypes.NonHyperV) == SnapshotTypes.NonHyperV);
            if (isHyperV && dontIncludeHyperV)
            {
                return false;
            }
            if (!isHyperV && dontIncludeNonHyperV)
            {
                return false;
            }
            return true;
        }

        #region IMountToolUIService Members


        public IMountableDrive GetMountableForSingleVHD(string vhdPath)
        {
            return GetMountableForSingleVHD(new SingleVHDBackupProperties(vhdPath));
        }

        public IMountableDrive GetMountableForSingleVHD(Guid vssSnapshotGuid, string vhdPath)
        {
            return GetMountableForSingleVHD(new SingleVHDBackupProperties(vssSnapshotGuid, vhdPath));
        }

        private static IMountableDrive GetMountableForSingleVHD(SingleVHDBackupProperties props)
        {
            // meh, no settings needed
            DriveVolumeInfo settings = new DriveVolumeInfo(props.VHDPath);
            return new MountableDrive(settings, props);
        }

        #endregion

        #region IMountableDrivesRemotingProvider Members

        [Setting]
        private MountablesService mountablesService;

        public void RequestExposeMountable(ExposeMountableEventArgs args)
        {
            mountablesService.ExposeMountable(args);
            SaveSettings();
        }

        public void RequestUnexposeMountable(UnexposeMountableEventArgs args)
        {
            mountablesService.UnexposeMountable(args);
            SaveSettings();
        }

        #endregion
    }
}
