/*
 * Exposes a disk volume at a mount path and removes it again; the path is either set beforehand or
 * is a temporary folder chosen by Mount. Mount and Unmount go through SafeAssign and SafeUnassign.
 * These use a remoting proxy in an elevated split session and the local volume API otherwise.
 * EnsureStatusReflectsReality looks up which volume sits at the exposed path and clears isMounted
 * when it is not this one. Every change to the mount state calls OnDataChanged, which forwards to
 * the configured data-changed actor.
 */
using System;
using System.IO;
using System.ComponentModel;
using WelmeVio.IO;
using WelmeVio.Logging;
using WelmeVio.HelperApplications;

namespace MountToolLib.Providers.Mountable
{
    [Serializable]
    public class MountableVolume : DiskVolume, IMountablePartition
    {
        #region private stuff

        bool isMounted;
        string exposedPath;
        /// <summary>
        /// This is true when Mount filled ExposedPath with a temporary path; Unmount then deletes
        /// that folder and clears the path.
        /// </summary>
        bool isTempPath;

        #endregion

        #region public accessors

        public bool IsMounted
        {
            get { return isMounted; }
        }

        public string SourcePath
        {
            // DiskVolume's volume ID serves as the source path; it is the value assigned to the
            // exposed path and compared against it.
            get { return VolumeID; }
        }

        public string ExposedPath
        {
            get { return exposedPath; }
            set { exposedPath = value; }
        }

        #endregion

        #region public methods

        protected virtual void OnDataChanged()
        {
            MountToolConfiguration.GetDataChangedActor().DataChangedAction();
        }

        public MountableVolume(DiskVolume volume)
            : base(volume)
        {
        }

        public void Mount()
        {
            if (string.IsNullOrEmpty(ExposedPath))
            {
                isTempPath = true;
                ExposedPath = SnapshotMountable.GetTempMountPath();
                OnDataChanged();
            }

            // A nonzero result is a Win32 error code and becomes a Win32Exception. A temporary
            // path chosen above stays set.
            int result = SafeAssign(VolumeID, ExposedPath);
            if (result != 0)
                throw new Win32Exception(result);


            isMounted = true;
            OnDataChanged();
        }

        public void Unmount()
        {
            // The returned code is not checked, and isMounted is cleared after the call either
            // way.
            SafeUnassign(ExposedPath, VolumeID);

            isMounted = false;
            OnDataChanged();

            if (isTempPath)
            {
                try
                {
                    // A failure to delete the folder is ignored, and the path and flag are reset
                    // whether or not it was removed.
                    Directory.Delete(ExposedPath);
                }
                catch { }

                ExposedPath = null;
                isTempPath = false;
                OnDataChanged();
            }
        }

        public void EnsureStatusReflectsReality()
        {
            if (string.IsNullOrEmpty(exposedPath))
            {
                isMounted = false;
                OnDataChanged();
                return;
            }

            // First looks up the volume mounted at the path with one trailing backslash, so "E:"
            // and "E:\" both become "E:\". When that gives nothing, QueryDosDevice is asked about
            // the path with no trailing backslash, e.g. "E:".
            string guid = Volume.GetVolumeNameFromMountPoint(ExposedPath.TrimEnd(new char[] { '\\' }) + "\\");

            if (string.IsNullOrEmpty(guid))
                guid = WelmeVio.IO.Volume.QueryDosDevice(ExposedPath.TrimEnd(new char[] { '\\' }));

            if (string.IsNullOrEmpty(guid))
            {
                isMounted = false;
                OnDataChanged();
                return;
            }

            // Compares without case and without trailing backslashes; a different volume at the
            // path means this one is not mounted there, and that volume is left where it is. A
            // match leaves isMounted as it is.
            if (guid.TrimEnd(new char[] { '\\' }).ToLower() != VolumeID.TrimEnd(new char[] { '\\' }).ToLower())
            {
                isMounted = false;
                OnDataChanged();
            }
        }

        public static int SafeAssign(string volumeID, string exposedPath)
        {
            EventLog.AlternateLog(typeof(MountableVolume).Name,
                string.Format("Exposing volume '{0}' to '{1}'", volumeID, exposedPath));

            // In an elevated split session the assignment goes through VolumeRemotingProxy instead
            // of the local Volume call. Either way the result is an error code, where 0 means
            // success.
            if (StartProcess.IsElevatedSplitSession)
                return WelmeVio.IO.Remoting.VolumeRemotingProxy.GetInstance().Assign(volumeID, exposedPath);

            return Volume.Assign(volumeID, exposedPath);
        }

        public static int SafeUnassign(string exposedPath, string volumeID)
        {
            EventLog.AlternateLog(typeof(MountableVolume).Name,
                string.Format("Unexposing volume '{0}' from '{1}'", volumeID, exposedPath));

            if (StartProcess.IsElevatedSplitSession)
                return WelmeVio.IO.Remoting.VolumeRemotingProxy.GetInstance().Unassign(exposedPath);

            return Volume.Unassign(exposedPath);
        }

        #endregion

        #region interface implementations

        //interfaces kind of suck in how they work with 
        //explicit interface declarations and whatnot, here provided 
        //temporarily until real reason to implement partitions more 
        //directly are found

        int IMountablePartition.PartitionIndex
        {
            // These explicit members forward to DiskVolume's own properties to satisfy
            // IMountablePartition.
            get { return base.PartitionIndex; }
        }
        ulong IMountablePartition.Size
        {
            get { return base.Size; }
        }
        string IMountablePartition.VolumeName
        {
            get { return base.VolumeName; }
        }

        #endregion
    }
}
