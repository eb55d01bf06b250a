using System;
using System.Collections.Generic;
using System.Xml;
using WelmeVio.IO;
using MountToolLib.Providers.GuestSnapshot;

namespace MountToolLib.Providers.VHD
{
    /// <summary>A guest machine in a host's backup, with the snapshots of it that the backup holds.</summary>
    [Serializable]
    public class GuestVHDBackupInformation : VHDBackupInformation
    {
        private List<SnapshotBackupInformation> snapshots = new List<SnapshotBackupInformation>();

        /// <summary>
        /// The guests that the Hyper-V writer's metadata in a host backup names: each COMPONENT
        /// (componentName the machine's id, caption "...\name") with the disks its FILELISTs hold.
        /// </summary>
        public static List<GuestVHDBackupInformation> FromWriterMetadata(XmlDocument metadata)
        {
            List<GuestVHDBackupInformation> guests = new List<GuestVHDBackupInformation>();
            foreach (XmlElement component in metadata.SelectNodes("//COMPONENT[@componentName]"))
            {
                GuestVHDBackupInformation guest = new GuestVHDBackupInformation();
                guest.MachineGUID = component.GetAttribute("componentName").Trim('{', '}');
                string caption = component.GetAttribute("caption");
                guest.MachineName = caption.Substring(caption.LastIndexOf('\\') + 1);
                foreach (XmlElement file in component.SelectNodes(".//FILELIST"))
                {
                    string disk = file.GetAttribute("path").TrimEnd('\\') + "\\" + file.GetAttribute("filespec");
                    if (VHDBackupHelper.IsVhd(disk))
                        guest.Add(new DriveVolumeInfo(DriveLetter.None, file.GetAttribute("filespec"), Guid.Empty, disk));
                }
                if (guest.HasDrives)
                    guests.Add(guest);
            }
            return guests;
        }

        public int SnapshotCount
        {
            get { return snapshots.Count; }
        }

        public void AddSnapshot(SnapshotBackupInformation snapshot)
        {
            snapshots.Add(snapshot);
        }

        /// <summary>The guest's snapshot tree.</summary>
        public GuestSnapshotInformation GetGuestSnapshotInformation(IGetMountedPathForHostFile hostFiles)
        {
            GuestSnapshotInformation information = new GuestSnapshotInformation();
            foreach (SnapshotBackupInformation snapshot in snapshots)
                information.AddSnapshot(snapshot);
            return information;
        }
    }
}
