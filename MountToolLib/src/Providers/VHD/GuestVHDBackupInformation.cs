using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using WelmeVio.IO;
using MountToolLib.Providers.GuestSnapshot;

namespace MountToolLib.Providers.VHD
{
    /// <summary>
    /// A guest machine in a host's backup, with the host paths of its configurations (its own and
    /// its snapshots') that the backup holds.
    /// </summary>
    [Serializable]
    public class GuestVHDBackupInformation : VHDBackupInformation
    {
        private List<string> configurations = new List<string>();

        /// <summary>
        /// The guests that the Hyper-V writer's metadata in a host backup names: each COMPONENT
        /// (componentName the machine's id, caption "...\name") with the disks (.vhd) and the
        /// configurations (.xml) its FILELISTs hold.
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
                    else if (disk.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        guest.configurations.Add(disk);
                }
                if (guest.HasDrives)
                    guests.Add(guest);
            }
            return guests;
        }

        /// <summary>How many configurations of the guest the backup holds.</summary>
        public int SnapshotCount
        {
            get { return configurations.Count; }
        }

        /// <summary>The guest's snapshot tree, read from its configurations in the mounted host volumes.</summary>
        public GuestSnapshotInformation GetGuestSnapshotInformation(IGetMountedPathForHostFile hostFiles)
        {
            GuestSnapshotInformation information = new GuestSnapshotInformation();
            foreach (string configuration in configurations)
            {
                XmlDocument document = VHDBackupHelper.GetXMLDocument(hostFiles.GetMountedPathForHostFile(configuration));
                if (document != null)
                    information.AddSnapshot(ReadConfiguration(document));
            }
            return information;
        }

        /// <summary>
        /// A configuration: configuration/properties/global_id (its id), parent (its parent
        /// snapshot's id) and creation_time, and controller&lt;c&gt;/drive&lt;d&gt;/pathname, the
        /// host path of the disk at each controller position.
        /// </summary>
        private SnapshotBackupInformation ReadConfiguration(XmlDocument document)
        {
            SnapshotBackupInformation snapshot = new SnapshotBackupInformation();
            snapshot.MachineName = MachineName;
            snapshot.MachineGUID = document.SelectSingleNode("/configuration/properties/global_id").InnerText.Trim();
            XmlNode parent = document.SelectSingleNode("/configuration/properties/parent");
            snapshot.ParentID = parent == null ? null : parent.InnerText.Trim();
            snapshot.TimeStampTicks = DateTime.Parse(document.SelectSingleNode("/configuration/properties/creation_time").InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).Ticks;
            foreach (XmlElement drive in document.SelectNodes("/configuration/*[starts-with(name(), 'controller')]/*[starts-with(name(), 'drive')]"))
            {
                XmlNode path = drive.SelectSingleNode("pathname");
                if (path != null)
                    snapshot.Add(new GuestSnapshotDriveInfo(path.InnerText.Trim(), new DriveDeviceInfo(drive.ParentNode.Name, int.Parse(drive.Name.Substring("drive".Length)))));
            }
            return snapshot;
        }
    }
}
