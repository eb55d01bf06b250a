using System;
using WelmeVio.Logging;
using WelmeVio.Settings;
using MountToolLib.Services;
using MountToolLib.Providers.VHD;
using MountToolLib.Providers.Mountable;
using MountToolLib.Providers.Mountable.VHDMountable;

namespace MountToolLib
{
    /// <summary>
    /// Factory for the mount providers. Each call returns a new instance, except for the shared UI
    /// service.
    /// </summary>
    public class MountToolConfiguration
    {        
        // This is for WelmeVio.Replicator to request the MountTool DLl to arbitrarily expose a VHD that has been backed up. Be careful that unwanted
        // files might appear in the directory that you look in that you did not specifically mount. For example, disk2vhd inserts some
        // files into the vhd mount point.
        public static IVHDMountable CreateVHDMountable(Guid taskId)
        {
            // The combined mountable is wrapped in a service mountable bound to taskId.
            return new ServiceVHDMountable(taskId, new CombinedVHDMountable());
        }

        public static IMountToolUIService CreateMountToolUIService()
        {
            return new MountToolUIServiceUsingSystemBackupInformation();
        }

        public static ISnapshotMountable CreateSnapshotMountable(Guid taskId, IVSSBackupLocationProperties props)
        {
            return new ServiceSnapshotMountable(taskId, new SnapshotMountable(props));
        }

        /// <summary>
        /// Used only by Mountable DrivePanel
        /// </summary>
        public static IDataChangedActor GetDataChangedActor()
        {
            // Returns the shared singleton, so every caller observes the same data changes.
            return MountToolUIService.Instance;
        }
    }
}
