/*
 * Builds backup information from volumes of a backup that are also present on this machine. Each
 * volume GUID listed for the backup device is looked up among local volumes, and every match is
 * recorded with its drive letter, label and logical path.
 */
using WelmeVio.Functional;
using WelmeVio.IO;
using WelmeVio.Traverser;
using System;
using System.Collections.Generic;

namespace MountToolLib.Providers.VHD
{
    public class VHDBackupInformation_FromLocalVolumes : VHDBackupInformation_XMLComponent
    {
        protected VHDBackupInformation_FromLocalVolumes()
        {
        }

        public static Maybe<VHDBackupInformation_XMLComponent> Match(string ComputerName, string DevicePath)
        {
            Dictionary<Guid, Path> vhdVols =
                VHDBackupHelper.GetHostVolumesAndVhds(ComputerName, DevicePath);
            Dictionary<Guid, DriveLetter> localVols = VHDBackupHelper.GetLocalVolumesAndDrives();
            VHDBackupInformation_FromLocalVolumes result = new VHDBackupInformation_FromLocalVolumes();
            result.MachineName = ComputerName;
            foreach (Guid volID in vhdVols.Keys)
            {
                if (localVols.ContainsKey(volID))
                {
                    DriveLetter Drive = localVols[volID];
                    string volumeName = "";
                    try
                    {
                        // A failed label lookup leaves the label empty, and the volume is still
                        // recorded.
                        volumeName = Volume.GetVolumeLabel(Drive.Path);
                    }
                    catch
                    {
                    }
                    string LogicalPath = vhdVols[volID].LogicalPath;
                    result.AddInfo(Drive, volumeName, volID, LogicalPath);
                }
            }
            // With no match the result is a null component rather than an empty one.
            if (result.HasDrives)
                return result;
            return (VHDBackupInformation_XMLComponent)null;
        }
    }
}
