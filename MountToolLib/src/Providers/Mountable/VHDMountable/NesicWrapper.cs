/*
 * Wraps the VHD driver API as a process-wide singleton that re-registers the driver on first use
 * when no version is reported, then offers mounting, unmounting and disk creation. Each operation
 * logs its action text, fills a driver parameter struct and passes the returned code to
 * HandleError. HandleError turns a nonzero code into a typed exception, logs it and rethrows.
 * Mounting at a folder first mounts at a free drive letter, then reads the volume GUID and assigns
 * that volume to the folder.
 */
using System;

using MountToolLib.Providers.Mountable.VHDMountable.Nesic;
using WelmeVio.IO;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
    #region NesicWrapper
    [Serializable()]
    public class NesicWrapper
    {
        /// <summary>
        /// Created during type initialization, so the driver check in the constructor runs before
        /// Instance can return.
        /// </summary>
        private static NesicWrapper instance = new NesicWrapper();

        #region RegisterDrv code
        private void registerDriver()
        {

            string driversDir = System.IO.Path.Combine(
                Nesic.VHDManager.GetSystemDir(),
                "drivers");
            // Registers from the folder of the running executable into the drivers folder under
            // the system directory.
            Nesic.VHDManager.RegisterDrv(System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) , driversDir);
        }
        #endregion

        private NesicWrapper()
        {
            // Runs only when no driver version is reported; the driver is then unregistered before
            // being registered again.
            if (!IsDriverInstalled)
            {
                Nesic.VHDManager.UnRegisterDrv();
                registerDriver();
            }
        }

        public static NesicWrapper Instance
        {
            get
            {
                return instance;
            }
        }

        public bool IsDriverInstalled
        {
            get
            {
                // A reported version of uint.MaxValue is treated as meaning no driver.
                return Nesic.VHDManager.GetDriverVersion() != uint.MaxValue;
            }
        }

        public void Mount(string imagePath, string pathToExpose)
        {
            // What we've actually got here is a 2-stage approach..
            //
            // (stage 1) we expose our mount item onto a free drive letter
            //
            // (stage 2) we then expose that volume at the user defined entry point.
            //
            // Implementation Notes:
            // We use MountableVolume.SafeAssign to implement part (2).
            //
            // To implement part 1, we need to:
            // 1. find a free drive letter
            // 2. ask the driver to mount the vhd at that free drive letter
            // 3. we then need a GUID for that volume, which we can then pass into SafeAssign

            string freeDriveLetterString = Volume.GetFreeDriveLetter();
            // Only the first character of the returned string is used as the letter.
            DriveLetter freeDriveLetter = new DriveLetter(freeDriveLetterString[0]);

            // Passes hide=false, which goes on to mount partition 1 at the free letter.
            Mount(imagePath, freeDriveLetter, false);

            // volume guid
            GUID mountedVHDGUid = new GUID();
            // The GUID is looked up by image path after the mount; a failed mount has already
            // thrown from HandleError, so this line is not reached then.
            Nesic.VHDManager.GetGUID(imagePath, ref mountedVHDGUid);

            string guidStr = VHDManagerGUID2string(mountedVHDGUid);

            MountableVolume.SafeAssign(guidStr, pathToExpose);

        }

       

        public void Mount(
            string imagePath,
            DriveLetter driveToExpose,
            bool hideMountedDrive)
        {
            // Partition number defaults to 1.
            this.Mount(imagePath, driveToExpose, hideMountedDrive, 1);
        }

        public void Mount(
            string imagePath,
            DriveLetter driveToExpose,
            bool hideMountedDrive,
            int partitionNumber)
        {
            string actionMessage = string.Format(
                "Mounting '{0}:{3}' to '{1}' (hide={2})",
                imagePath, driveToExpose, hideMountedDrive, partitionNumber);

            WelmeVio.Logging.EventLog.AlternateLog(
                "Nesic",
                actionMessage);


            Nesic.VHDMount opts = new VHDMount();
            opts.wszVolume = imagePath; 
            // Drive numbers count from A as 0, so a letter E gives 4.
            opts.nDosDriveNo = driveToExpose.Letter - 'A';
            opts.bExclusiveAccess = 0;
            // Hiding the drive clears the mount-manager flag; a visible drive sets it to 1.
            opts.bMountManager = (hideMountedDrive)?0:1;
            opts.bMountReadOnly = 0;
            opts.bMountRemovable = 0;
            opts.VolumeMountedReadOnlyAfterAccessDenied = 0;
            opts.nPartitionNo = partitionNumber;



 
            int errorCode = Nesic.VHDManager.MountVolume(ref opts);
            // A nonzero code throws, so nothing further happens after a failed mount.
            HandleError(errorCode, actionMessage);
        }

        public void Unmount(DriveLetter driveToUnexpose)
        {
            string actionMessage = string.Format(
                "Unmounting '{0}'",
                driveToUnexpose);

            WelmeVio.Logging.EventLog.AlternateLog(
                "Nesic",
                actionMessage);
  

            Nesic.VHDUnMount opts = new VHDUnMount();
            // Same A-as-0 numbering as Mount, so the letter must match the one used when mounting.
            opts.nDosDriveNo = driveToUnexpose.Letter - 'A';
            opts.ignoreOpenFiles = 1;


            int errorCode = Nesic.VHDManager.UnMountVolume(ref opts);
            HandleError(errorCode, actionMessage);
        }

        /// <summary>
        /// Produces a string of the form \\?\Volume{...}\ from the driver's GUID fields, in the
        /// hexadecimal form that volume names use.
        /// </summary>
        private static string VHDManagerGUID2string(Nesic.GUID guid)
        {
            return @"\\?\Volume{" +
                new Guid((int)guid.Data1, (short)guid.Data2, (short)guid.Data3, BitConverter.GetBytes(guid.Data4)).ToString() + "}\\";
        }
        

        /// <summary>
        /// Only the differencing type, file name, parent name, block size and overwrite flag are
        /// set; DiskSize is left at its default, unlike CreateVHD.
        /// </summary>
        public void CreateDiffVHD(
            string diffVHDFullPath,
            string parentVHDFullPath)
        {
            string actionMessage = string.Format(
                "Creating differencing VHD at '{0}' for '{1}'",
                diffVHDFullPath, parentVHDFullPath);

            WelmeVio.Logging.EventLog.AlternateLog(
                "Nesic",
                actionMessage);
  

            // Create the VHD
            Nesic.VHDCreateParams parameters = new VHDCreateParams();

            parameters.BlockSize = 0x200000; // blocks are always 2 megs
            parameters.DiskType = (int)Nesic.DiskType.VHD_DISK_DIFFERENCING; 
            parameters.fileName = diffVHDFullPath;
            parameters.OverWrite = 1; // true;
            parameters.parentName = parentVHDFullPath;

            int errorCode = Nesic.VHDManager.CreateDisk(ref parameters);
            if (errorCode != 0) HandleError(errorCode, actionMessage);
        }

        public void CreateVHD(string path, int MB, bool dynamic)
        {
            string actionMessage = string.Format(
                "Creating VHD at '{0}' with size '{1}' (dynamic={2})",
                path, MB, dynamic);

            WelmeVio.Logging.EventLog.AlternateLog(
                "Nesic",
                actionMessage);
 
            // Create the VHD
            Nesic.VHDCreateParams parameters = new VHDCreateParams();

            parameters.BlockSize = 0x200000; // blocks are always 2 megs

            parameters.DiskType = dynamic 
                ? (int)Nesic.DiskType.VHD_DISK_DYNAMIC 
                : (int)Nesic.DiskType.VHD_DISK_FIXED;

            parameters.fileName = path;
            parameters.OverWrite = 1; // true
            // Casting to UInt64 before multiplying keeps large sizes from overflowing int: 4096 MB
            // gives 4096 × 1024 × 1024 = 4294967296 bytes, which is beyond int's range.
            parameters.DiskSize = ((UInt64)MB) * 1024 * 1024;
            int errorCode = Nesic.VHDManager.CreateDisk(ref parameters);
            if (errorCode != 0) HandleError(errorCode, actionMessage);
        }

        public static void HandleError(int errorCode,string actionMessage)
        {
            // Zero means success; every nonzero code throws.
            if (errorCode == 0) return;

            string details = string.Format("Exception {0} for: {1}", errorCode, actionMessage);

            // Each case throws inside the try so that the catch can log the exception type with
            // the details. The bare throw then rethrows the original exception with its stack.
            try
            {

                // Codes -1 through -19 map to specific exception types, and any other nonzero code
                // maps to NesicException. For example, -4 while mounting gives a
                // DriveNotFoundException whose message starts "Exception -4 for: Mounting".
                switch (errorCode)
                {
                    case -1: throw new OSErrorException(details);
                    case -2: throw new Nesic.OutOfMemoryException(details);
                    case -3: throw new VolHeaderBadException(details);
                    case -4: throw new DriveNotFoundException(details);
                    case -5: throw new FileOpenException(details);
                    case -6: throw new CompressionNotSupportedException(details);
                    case -7: throw new VolSizeWrongException(details);
                    case -8: throw new VolPartTableException(details);
                    case -9: throw new VolPartNotFoundException(details);
                    case -10: throw new DiskTypeUnsupportedException(details);
                    case -11: throw new VolReadingException(details);
                    case -12: throw new VolWritingException(details);
                    case -13: throw new InvalidBlockWriteException(details);
                    case -14: throw new DriveInstalledException(details);
                    case -15: throw new DiskTooSmallException(details);
                    case -16: throw new AccessDeniedException(details);
                    case -17: throw new BadParentException(details);
                    case -18: throw new ParentNotFoundException(details);
                    case -19: throw new PathNotFoundException(details);
                    default: throw new NesicException(details);
                }
            }
            catch (Exception e)
            {
                WelmeVio.Logging.EventLog.AlternateLog(
                    "Nesic",
                    string.Format("{0} occurred during action '{1}'", e.GetType().Name, details));
                throw;
            }
        }
    }
    #endregion
}
