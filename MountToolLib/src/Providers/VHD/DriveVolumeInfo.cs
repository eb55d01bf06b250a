using System;
using System.Collections.Generic;
using WelmeVio.IO;

namespace MountToolLib.Providers.VHD
{
    /// <summary>A backed-up volume: the drive letter it had, its label and id, and the VHD that holds it.</summary>
    [Serializable]
    public class DriveVolumeInfo : IComparable
    {
        private DriveLetter drive;
        private string volumeName;
        private Guid volumeId;
        private string logicalPath;

        /// <summary>A single VHD file, with no drive letter known.</summary>
        public DriveVolumeInfo(string vhdPath)
            : this(DriveLetter.None, System.IO.Path.GetFileNameWithoutExtension(vhdPath), Guid.Empty, vhdPath)
        {
        }

        public DriveVolumeInfo(DriveLetter drive, string volumeName, Guid volumeId, string logicalPath)
        {
            this.drive = drive;
            this.volumeName = volumeName;
            this.volumeId = volumeId;
            this.logicalPath = logicalPath;
        }

        public DriveLetter Drive
        {
            get { return drive; }
        }

        /// <summary>The VHD that holds the volume.</summary>
        public string LogicalPath
        {
            get { return logicalPath; }
        }

        /// <summary>The label the volume gets when mounted.</summary>
        public string MountedVolumeLabel
        {
            get { return volumeName; }
        }

        public Guid VolumeId
        {
            get { return volumeId; }
        }

        public bool DataIsComplete
        {
            get { return drive != null && drive != DriveLetter.None && !string.IsNullOrEmpty(logicalPath); }
        }

        public virtual bool Matches(List<DriveLetter> drives)
        {
            return drives.Contains(drive);
        }

        /// <summary>Fills what this one lacks from the other's information.</summary>
        public void CombineInformation(DriveVolumeInfo other)
        {
            if (drive == null || drive == DriveLetter.None)
                drive = other.drive;
            if (string.IsNullOrEmpty(volumeName))
                volumeName = other.volumeName;
            if (volumeId == Guid.Empty)
                volumeId = other.volumeId;
            if (string.IsNullOrEmpty(logicalPath))
                logicalPath = other.logicalPath;
        }

        public int CompareTo(object obj)
        {
            DriveVolumeInfo other = (DriveVolumeInfo)obj;
            int byDrive = drive.CompareTo(other.drive);
            return byDrive != 0 ? byDrive : string.Compare(logicalPath, other.logicalPath, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            if (drive == null || drive == DriveLetter.None)
                return logicalPath;
            return string.IsNullOrEmpty(volumeName) ? drive.Drive : drive.Drive + " (" + volumeName + ")";
        }
    }

    /// <summary>A host volume whose VHD is known only when mounting: each of the host's VHDs is tried.</summary>
    [Serializable]
    public class DelayedHostDriveVolumeInfo : DriveVolumeInfo
    {
        private List<string> vhdsToTry;

        public DelayedHostDriveVolumeInfo(List<string> vhdsToTry)
            : base(DriveLetter.None, "", Guid.Empty, null)
        {
            this.vhdsToTry = vhdsToTry;
        }

        public IEnumerable<string> VhdsToTry
        {
            get { return vhdsToTry; }
        }

        /// <summary>It may be any of the host's drives.</summary>
        public override bool Matches(List<DriveLetter> drives)
        {
            return true;
        }
    }
}
