using System;
using System.Collections.Generic;
using WelmeVio.IO;

namespace MountToolLib.Providers.VHD
{
    /// <summary>
    /// Backup data for one machine: its name, its GUID and one DriveVolumeInfo per drive. Instances
    /// sort by machine GUID.
    /// </summary>
    [Serializable]
    public class VHDBackupInformation : IComparable
    {
        private string machineGUID;
        private string machineName;

        private List<DriveVolumeInfo> vhdData = new List<DriveVolumeInfo>();

        public VHDBackupInformation()
        {
        }

        /// <summary>
        /// All the drive/volumes that I know about
        /// </summary>
        public virtual DriveVolumeInfo[] Drives
        {
            get
            {
                // Sorts a copy, so the stored list keeps insertion order and callers receive a new
                // array.
                List<DriveVolumeInfo> sortedInfo = new List<DriveVolumeInfo>(vhdData);

                // get an arbitrary sort order
                sortedInfo.Sort();
                return sortedInfo.ToArray();
            }
        }

        /// <summary>
        /// The Globally Unique Identifier for the machine these
        /// VHD images were backed up from.
        /// </summary>
        public string MachineGUID
        {
            get { return machineGUID; }
            set { machineGUID = value; }
        }

        /// <summary>
        /// The computer name of the Machine.
        /// </summary>
        public string MachineName
        {
            get { return machineName; }
            set { machineName = value; }
        }

        public virtual void Add(DriveVolumeInfo info)
        {
            vhdData.Add(info);
        }

        public DriveVolumeInfo GetVolumeForPath(string path)
        {
            return GetVolumeForPath(vhdData.ToArray(), path );
        }

        /// <summary>
        /// Only the first character of path is matched as a drive letter, e.g. "D:\data" gives D.
        /// Returns the first match in array order, or null. An empty path throws.
        /// </summary>
        public static DriveVolumeInfo GetVolumeForPath(DriveVolumeInfo[] volumes, string path)
        {           
            List<DriveLetter> dl = new List<DriveLetter>();
            dl.Add(new DriveLetter(path[0]));           
           
            foreach(DriveVolumeInfo dvi in volumes)
            {
                if(dvi.Matches(dl))
                {
                    return dvi;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Test if this INfo has any data at all ( useful for end of archive tests)
        /// </summary>
        public bool HasDrives
        {
            // Goes through Drives, so each call copies and sorts the list.
            get { return Drives.Length > 0; }
        }

        /// <summary>
        /// The vhd image path (within the container) for the 
        /// specified parent drive (ie C:)
        /// </summary>
        /// <param name="DriveLetter"></param>
        /// <returns></returns>
        public string GetVHDLogicalPath(DriveLetter DriveLetter)
        {

            DriveVolumeInfo driveInfo = this.vhdData.Find(
                delegate(DriveVolumeInfo p)
                {
                    return p.Drive == DriveLetter;
                }
            );

            return driveInfo == null ? null : driveInfo.LogicalPath;
        }

        public bool DataIsComplete
        {
            get { return DataCompleteCheck(); }
        }

        /// <summary>
        /// An empty drive list counts as complete.
        /// </summary>
        private bool DataCompleteCheck()
        {
            foreach (DriveVolumeInfo driveInfo in vhdData)
            {
                if (!driveInfo.DataIsComplete)
                    return false; //  Yes, its not complete!

            }

            return true; // yes, it IS complete.
        }

        /// <summary>
        /// Combines the information from the given VHDBackupInformation object into this
        /// object.  The null value will take the old data value.  
        /// The MachineGUID will prefer the newer data.
        /// </summary>
        /// <param name="NewData">The new Data.  Null values will use
        /// existing values</param>
        public void CombineInformation(VHDBackupInformation NewData)
        {

            DataMerger merger = new DataMerger();


            machineName = merger.MergeStrings(machineName, NewData.MachineName, false);
            machineGUID = merger.MergeStrings(machineGUID, NewData.MachineGUID, true);

            // Drives are matched by letter. Unmatched entries are added as the same objects
            // NewData holds, not copies.
            foreach (DriveVolumeInfo vhdInfo in NewData.vhdData)
            {
                DriveVolumeInfo match = vhdData.Find(
                    delegate(DriveVolumeInfo p)
                    {
                        return p.Drive == vhdInfo.Drive;
                    }

                );
                if (match == null)
                {
                    vhdData.Add(vhdInfo);
                }
                else
                {
                    match.CombineInformation(vhdInfo);
                }
            }
        }

        /// <summary>
        /// Provides a consistent sort based on the machine GUID.  
        /// </summary>
        /// <param name="other">Another VHDBackupInformation Object</param>
        /// <returns></returns>
        public int CompareTo(object other)
        {
            VHDBackupInformation vbi = (VHDBackupInformation)other;
            // string.Compare orders a null GUID before any non-null one. A
            // non-VHDBackupInformation argument makes the cast throw.
            return string.Compare(machineGUID, vbi.machineGUID);
        }
    }
}
