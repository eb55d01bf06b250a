using WelmeVio.Functional;
using WelmeVio.Traverser;
using System.Collections.Generic;

namespace MountToolLib.Providers.VHD
{
    public class VHDBackupInformation_DelayedBruteForce : VHDBackupInformation_XMLComponent
    {
        /// <summary>
        /// Holds a single DelayedHostDriveVolumeInfo carrying the logical paths of every VHD on the
        /// host, rather than one entry per drive.
        /// </summary>
        protected VHDBackupInformation_DelayedBruteForce(string ComputerName, string DevicePath)
        {
            Dictionary<System.Guid, Path> vhdVols =
                VHDBackupHelper.GetHostVolumesAndVhds(ComputerName, DevicePath);

            List<string> logicalPaths = new List<string>();
            foreach (Path path in vhdVols.Values)
            {
                logicalPaths.Add(path.LogicalPath);
            }

            DelayedHostDriveVolumeInfo delayedDrive = new DelayedHostDriveVolumeInfo(logicalPaths);
            this.Add(delayedDrive);
        }

        /// <summary>
        /// The ComponentFile has *NO* Vhd data to speak of. We need to get it the long, hard way.
        /// </summary>
        /// <param name="ComputerName"></param>
        /// <param name="DevicePath"></param>
        /// <returns></returns>
        public static Maybe<VHDBackupInformation_XMLComponent> Populate(string ComputerName, string DevicePath)
        {
            // Always yields a value, even when the host reports no VHD volumes.
            return new VHDBackupInformation_DelayedBruteForce(ComputerName, DevicePath);
        }
    }
}
