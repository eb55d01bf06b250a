/*
 * Wraps a native VHD library that ships as separate 64-bit and 32-bit DLLs, each import declared
 * once per DLL under the same native entry point. Each public counterpart picks the _x64 or _x86
 * import from WindowsInfo.Instance.Is64Bit, so callers need not choose a DLL themselves.
 * GetMountedItems, GetPartitionList and GetSystemDir also turn native fixed-size or
 * caller-allocated buffers into managed arrays and strings. ErrorMessage turns an int status from
 * these calls into text. The class holds no state; every member is static.
 */
using System;
using System.Runtime.InteropServices;
using WelmeVio;
using WelmeVio.SupportedApplications;

namespace MountToolLib.Providers.Mountable.VHDMountable.Nesic {
    public class VHDManager {
        #region Interop to VHD API
        /// <summary>
        /// Every native export appears twice, once per DLL and under the same EntryPoint, so the
        /// two signatures of a pair must stay identical or the 32-bit and 64-bit paths will marshal
        /// differently.
        /// </summary>
        [DllImport("VHD_API_x64.dll", EntryPoint = "IsWow64")]
        public static extern int IsWow64_x64();

        [DllImport("VHD_API_x86.dll", EntryPoint = "IsWow64")]
        public static extern int IsWow64_x86();

        [DllImport("VHD_API_x64.dll", EntryPoint = "GetSysDir")]
        private static extern int GetSysDir_x64([MarshalAs(UnmanagedType.LPWStr)] string lpSystemDir, int cbSystemDir);

        [DllImport("VHD_API_x86.dll", EntryPoint = "GetSysDir")]
        private static extern int GetSysDir_x86([MarshalAs(UnmanagedType.LPWStr)] string lpSystemDir, int cbSystemDir);

        [DllImport("VHD_API_x64.dll", EntryPoint = "GetDrvrVer")]
        public static extern UInt32 GetDriverVersion_x64();

        [DllImport("VHD_API_x86.dll", EntryPoint = "GetDrvrVer")]
        public static extern UInt32 GetDriverVersion_x86();

        [DllImport("VHD_API_x64.dll", EntryPoint = "MountVol")]
        public static extern int MountVolume_x64(ref VHDMount mount);

        [DllImport("VHD_API_x86.dll", EntryPoint = "MountVol")]
        public static extern int MountVolume_x86(ref VHDMount mount);

        [DllImport("VHD_API_x64.dll", EntryPoint = "UnMountVol")]
        public static extern int UnMountVolume_x64(ref VHDUnMount mount);

        [DllImport("VHD_API_x86.dll", EntryPoint = "UnMountVol")]
        public static extern int UnMountVolume_x86(ref VHDUnMount mount);

        [DllImport("VHD_API_x64.dll", EntryPoint = "UnMountAll")]
        public static extern int UnMountAll_x64(int ignoreOpenFiles);

        [DllImport("VHD_API_x86.dll", EntryPoint = "UnMountAll")]
        public static extern int UnMountAll_x86(int ignoreOpenFiles);

        /// <summary>
        /// Receives the mounted-volume table filled by GetMntVols; Pack = 1 and the fixed SizeConst
        /// lengths must match the native layout byte for byte, since the whole struct is copied in
        /// and out by ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        struct VHDMountedList {
            /// <summary>
            /// Bit mask in which bit i marks slot i of the three arrays below as in use;
            /// GetMountedItems reads only bits 0 to 25.
            /// </summary>
            public UInt32 ulMountedDrives;
            /// <summary>
            /// One flat char array holding 26 names of 260 characters each, so slot i starts at
            /// character i * 260.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260 * 26)]
            public char[] wszVolume;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 26)]
            public UInt64[] diskLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 26)]
            public int[] volumeType;
        };

        [DllImport("VHD_API_x64.dll", EntryPoint = "GetMntVols")]
        private static extern int GetMountedList_x64(ref VHDMountedList mntList);

        [DllImport("VHD_API_x86.dll", EntryPoint = "GetMntVols")]
        private static extern int GetMountedList_x86(ref VHDMountedList mntList);

        [DllImport("VHD_API_x64.dll", EntryPoint = "GetVolProp")]
        public static extern int GetVolProperties_x64(ref VHDVolProperties volProp);

        [DllImport("VHD_API_x86.dll", EntryPoint = "GetVolProp")]
        public static extern int GetVolProperties_x86(ref VHDVolProperties volProp);

        [DllImport("VHD_API_x64.dll", EntryPoint = "GetDevRefs")]
        public static extern int GetVHDMgrRefCount_x64();

        [DllImport("VHD_API_x86.dll", EntryPoint = "GetDevRefs")]
        public static extern int GetVHDMgrRefCount_x86();

        [DllImport("VHD_API_x64.dll", EntryPoint = "WasRefDevDel")]
        public static extern int WasRefDeviceDeleted_x64();

        [DllImport("VHD_API_x86.dll", EntryPoint = "WasRefDevDel")]
        public static extern int WasRefDeviceDeleted_x86();

        [DllImport("VHD_API_x64.dll", EntryPoint = "IsAnyMount")]
        public static extern int IsAnyVolumeMounted_x64();

        [DllImport("VHD_API_x86.dll", EntryPoint = "IsAnyMount")]
        public static extern int IsAnyVolumeMounted_x86();

        [DllImport("VHD_API_x64.dll", EntryPoint = "GetSymLink")]
        public static extern int ResolveSymLink_x64(ref VHDResolveSymlink symLink);

        [DllImport("VHD_API_x86.dll", EntryPoint = "GetSymLink")]
        public static extern int ResolveSymLink_x86(ref VHDResolveSymlink symLink);

        [DllImport("VHD_API_x64.dll", EntryPoint = "GetVolPartInfo")]
        public static extern int GetPartitionInfo_x64(ref VHDDiskPartInfo partInfo);

        [DllImport("VHD_API_x86.dll", EntryPoint = "GetVolPartInfo")]
        public static extern int GetPartitionInfo_x86(ref VHDDiskPartInfo partInfo);

        [DllImport("VHD_API_x64.dll", EntryPoint = "GetDriveGeom")]
        public static extern int GetDiskGeometry_x64(ref VHDDiskGeomInfo diskGeometry);

        [DllImport("VHD_API_x86.dll", EntryPoint = "GetDriveGeom")]
        public static extern int GetDiskGeometry_x86(ref VHDDiskGeomInfo diskGeometry);

        /// <summary>
        /// Unlike the other struct imports, this one passes VHDOpenTest by value, so the native
        /// side cannot hand results back through it.
        /// </summary>
        [DllImport("VHD_API_x64.dll", EntryPoint = "OpenTest")]
        public static extern int OpenTest_x64(VHDOpenTest openTest);

        [DllImport("VHD_API_x86.dll", EntryPoint = "OpenTest")]
        public static extern int OpenTest_x86(VHDOpenTest openTest);

        /// <summary>
        /// Private because it works on a raw unmanaged buffer; GetPartitionList drives it with the
        /// size-query-then-fill pattern.
        /// </summary>
        [DllImport("VHD_API_x64.dll", EntryPoint = "GetPartitions")]
        private static extern int GetPartitions_x64([MarshalAs(UnmanagedType.LPWStr)] string fileName, IntPtr lpPartitions, int cbPartSize, ref int nPartCount);

        [DllImport("VHD_API_x86.dll", EntryPoint = "GetPartitions")]
        private static extern int GetPartitions_x86([MarshalAs(UnmanagedType.LPWStr)] string fileName, IntPtr lpPartitions, int cbPartSize, ref int nPartCount);

        [DllImport("VHD_API_x64.dll", EntryPoint = "RegDrv")]
        public static extern int RegisterDrv_x64([MarshalAs(UnmanagedType.LPWStr)] string sourceDir, [MarshalAs(UnmanagedType.LPWStr)] string destDir);

        [DllImport("VHD_API_x86.dll", EntryPoint = "RegDrv")]
        public static extern int RegisterDrv_x86([MarshalAs(UnmanagedType.LPWStr)] string sourceDir, [MarshalAs(UnmanagedType.LPWStr)] string destDir);

        [DllImport("VHD_API_x64.dll", EntryPoint = "UnRegDrv")]
        public static extern int UnRegisterDrv_x64();

        [DllImport("VHD_API_x86.dll", EntryPoint = "UnRegDrv")]
        public static extern int UnRegisterDrv_x86();

        [DllImport("VHD_API_x64.dll", EntryPoint = "CreateDisk")]
        public static extern int CreateDisk_x64(ref VHDCreateParams createParams);

        [DllImport("VHD_API_x86.dll", EntryPoint = "CreateDisk")]
        public static extern int CreateDisk_x86(ref VHDCreateParams createParams);

        [DllImport("VHD_API_x64.dll", EntryPoint = "GetGUID")]
        public static extern int GetGUID_x64([MarshalAs(UnmanagedType.LPWStr)] string fileName, ref GUID guID);

        [DllImport("VHD_API_x86.dll", EntryPoint = "GetGUID")]
        public static extern int GetGUID_x86([MarshalAs(UnmanagedType.LPWStr)] string fileName, ref GUID guID);

        [DllImport("VHD_API_x64.dll", EntryPoint = "SetGUID")]
        public static extern int SetGUID_x64([MarshalAs(UnmanagedType.LPWStr)] string fileName, ref GUID guID);

        [DllImport("VHD_API_x86.dll", EntryPoint = "SetGUID")]
        public static extern int SetGUID_x86([MarshalAs(UnmanagedType.LPWStr)] string fileName, ref GUID guID);

        [DllImport("VHD_API_x64.dll", EntryPoint = "GetSerial")]
        public static extern int GetSerial_x64([MarshalAs(UnmanagedType.LPWStr)] string fileName, int partNum, ref UInt32 serial);

        [DllImport("VHD_API_x86.dll", EntryPoint = "GetSerial")]
        public static extern int GetSerial_x86([MarshalAs(UnmanagedType.LPWStr)] string fileName, int partNum, ref UInt32 serial);

        [DllImport("VHD_API_x64.dll", EntryPoint = "SetSerial")]
        public static extern int SetSerial_x64([MarshalAs(UnmanagedType.LPWStr)] string fileName, int partNum, UInt32 serial);

        [DllImport("VHD_API_x86.dll", EntryPoint = "SetSerial")]
        public static extern int SetSerial_x86([MarshalAs(UnmanagedType.LPWStr)] string fileName, int partNum, UInt32 serial);
        #endregion

        #region Public counterparts to VHD API
        /// <summary>
        /// Divides by 1024 until the value no longer exceeds roundLimit in the next unit, then
        /// formats with precision decimals in the current culture. Example: 5000000 with roundLimit
        /// 1000 and precision 2 gives 4882.8125 after one division, 4.77 is not above 1000, so the
        /// result is "4882.81 KB".
        /// </summary>
        public static string FormatDataSize(ulong dataSize, int roundLimit, int precision) {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int unitIndex = 0;
            double size = dataSize;
            // The test looks one step ahead, so the loop stops while the value is still above
            // roundLimit in the current unit, not once it drops below it.
            while (size / 1024 > roundLimit) {
                size /= 1024;
                unitIndex++;
            }
            // Past TB there is no entry in units, so the bare number is returned with neither a
            // unit nor precision formatting, which avoids an index out of range.
            if (unitIndex > 4)
            {
                return size.ToString();
            }
            return size.ToString("0." + new string('0', precision)) + " " + units[unitIndex];
        }

        /// <summary>
        /// Same dispatch pattern as all the counterparts below: the result and any out or ref data
        /// come straight from whichever DLL Is64Bit selects.
        /// </summary>
        public static int IsWow64() {
            if (WindowsInfo.Instance.Is64Bit)
                return IsWow64_x64();
            return IsWow64_x86();
        }

        private static int GetSysDir([MarshalAs(UnmanagedType.LPWStr)] string lpSystemDir, int cbSystemDir) {
            if (WindowsInfo.Instance.Is64Bit)
                return GetSysDir_x64(lpSystemDir, cbSystemDir);
            return GetSysDir_x86(lpSystemDir, cbSystemDir);
        }

        /// <summary>
        /// Returns the native system directory, or "" when the native call reports failure.
        /// </summary>
        public static string GetSystemDir() {
            int r;
            // A 260-character string of NULs acts as the buffer, and the same 260 is passed as its
            // size.
            string dir = new string('\0', 260);
            r = GetSysDir(dir, 260);
            // For this call a nonzero result means success, the opposite of the 0-on-success
            // convention used by GetMountedItems and GetPartitionList.
            if (r != 0)
                return dir.Trim('\0');
            return "";
        }

        public static UInt32 GetDriverVersion() {
            if (WindowsInfo.Instance.Is64Bit)
                return GetDriverVersion_x64();
            return GetDriverVersion_x86();
        }

        public static int MountVolume(ref VHDMount mount) {
            if (WindowsInfo.Instance.Is64Bit)
                return MountVolume_x64(ref mount);
            return MountVolume_x86(ref mount);
        }

        public static int UnMountVolume(ref VHDUnMount mount) {
            if (WindowsInfo.Instance.Is64Bit)
                return UnMountVolume_x64(ref mount);
            return UnMountVolume_x86(ref mount);
        }

        public static int UnMountAll(int ignoreOpenFiles) {
            if (WindowsInfo.Instance.Is64Bit)
                return UnMountAll_x64(ignoreOpenFiles);
            return UnMountAll_x86(ignoreOpenFiles);
        }

        private static int GetMountedList(ref VHDMountedList mntList) {
            if (WindowsInfo.Instance.Is64Bit)
                return GetMountedList_x64(ref mntList);
            return GetMountedList_x86(ref mntList);
        }

        /// <summary>
        /// Flattens the native table into an array holding only the slots in use, in ascending slot
        /// order. Returns the native status; on a nonzero status items is null, and on success 0 is
        /// returned.
        /// </summary>
        public static int GetMountedItems(out VHDMountedItem[] items) {
            int r;
            UInt32 mask;
            int n;
            VHDMountedList mntList = new VHDMountedList();
            r = GetMountedList(ref mntList);
            if (r != 0) {
                items = null;
                return r;
            }
            n = 0;
            mask = 1;
            // First pass only counts the set bits among the low 26 so the array can be sized
            // exactly. Example: a mask of 0x14 has bits 2 and 4 set, so n becomes 2.
            for (int i = 0; i < 26; i++) {
                if ((mntList.ulMountedDrives & mask) != 0)
                    n++;
                mask <<= 1;
            }
            items = new VHDMountedItem[n];
            n = 0;
            mask = 1;
            // Second pass walks the same bits in the same order, so n here ends at the count from
            // the first pass and never overruns items. With mask 0x14, items[0] gets slot 2 and
            // items[1] gets slot 4.
            for (int i = 0; i < 26; i++) {
                if ((mntList.ulMountedDrives & mask) != 0) {
                    items[n].DiskLength = mntList.diskLength[i];
                    items[n].VolumeType = mntList.volumeType[i];
                    items[n].DriveNum = i;
                    // Copies the full 260-character slot, from offset i * 260 (520 for slot 2),
                    // and the next line strips the NUL padding from both ends.
                    items[n].VolumeName = new string(mntList.wszVolume, i * 260, 260);
                    items[n].VolumeName = items[n].VolumeName.Trim('\0');
                    n++;
                }
                mask <<= 1;
            }
            return 0;
        }


        public static int GetVolProperties(ref VHDVolProperties volProp) {
            if (WindowsInfo.Instance.Is64Bit)
                return GetVolProperties_x64(ref volProp);
            return GetVolProperties_x86(ref volProp);
        }

        public static int GetVHDMgrRefCount() {
            if (WindowsInfo.Instance.Is64Bit)
                return GetVHDMgrRefCount_x64();
            return GetVHDMgrRefCount_x86();
        }

        public static int WasRefDeviceDeleted() {
            if (WindowsInfo.Instance.Is64Bit)
                return WasRefDeviceDeleted_x64();
            return WasRefDeviceDeleted_x86();
        }

        public static int IsAnyVolumeMounted() {
            if (WindowsInfo.Instance.Is64Bit)
                return IsAnyVolumeMounted_x64();
            return IsAnyVolumeMounted_x86();
        }

        public static int ResolveSymLink(ref VHDResolveSymlink symLink) {
            if (WindowsInfo.Instance.Is64Bit)
                return ResolveSymLink_x64(ref symLink);
            return ResolveSymLink_x86(ref symLink);
        }

        public static int GetPartitionInfo(ref VHDDiskPartInfo partInfo) {
            if (WindowsInfo.Instance.Is64Bit)
                return GetPartitionInfo_x64(ref partInfo);
            return GetPartitionInfo_x86(ref partInfo);
        }

        public static int GetDiskGeometry(ref VHDDiskGeomInfo diskGeometry) {
            if (WindowsInfo.Instance.Is64Bit)
                return GetDiskGeometry_x64(ref diskGeometry);
            return GetDiskGeometry_x86(ref diskGeometry);
        }

        public static int OpenTest(VHDOpenTest openTest) {
            if (WindowsInfo.Instance.Is64Bit)
                return OpenTest_x64(openTest);
            return OpenTest_x86(openTest);
        }

        private static int GetPartitions([MarshalAs(UnmanagedType.LPWStr)] string fileName, IntPtr lpPartitions, int cbPartSize, ref int nPartCount) {
            if (WindowsInfo.Instance.Is64Bit)
                return GetPartitions_x64(fileName, lpPartitions, cbPartSize, ref nPartCount);
            return GetPartitions_x86(fileName, lpPartitions, cbPartSize, ref nPartCount);
        }

        /// <summary>
        /// Reads the partition table of fileName by calling the native function twice: first to
        /// learn the count, then to fill a buffer of that many entries. Returns the second call's
        /// status; partList is always non-null and keeps default entries when that call fails.
        /// </summary>
        public static int GetPartitionList(string fileName, out PARTITION_INFORMATION[] partList) {
            int r;
            int nPartCount = 0;
            // With a null buffer and size 0 the native side is only expected to write the
            // partition count into nPartCount; the status of this first call is not kept.
            r = GetPartitions(fileName, IntPtr.Zero, 0, ref nPartCount);
            PARTITION_INFORMATION[] tempPartList = new PARTITION_INFORMATION[nPartCount];
            // Unmanaged buffer sized count times the marshaled entry size; it is freed below on
            // both success and failure.
            IntPtr ptrPartList = Marshal.AllocHGlobal(nPartCount * Marshal.SizeOf(typeof(PARTITION_INFORMATION)));
            // The byte size passed must match the allocation above, or the native side could write
            // past the buffer. nPartCount is passed by ref again, so the loop uses whatever count
            // this call leaves.
            r = GetPartitions(fileName, ptrPartList, nPartCount * Marshal.SizeOf(typeof(PARTITION_INFORMATION)), ref nPartCount);
            if (r == 0) {
                // Success
                IntPtr ptrPartInfo = ptrPartList;
                // Copies each entry out of unmanaged memory. Example: with 3 partitions of size S,
                // entries are read at offsets 0, S and 2S from ptrPartList.
                for (int i = 0; i < nPartCount; i++) {
                    tempPartList[i] = (PARTITION_INFORMATION)Marshal.PtrToStructure(ptrPartInfo, typeof(PARTITION_INFORMATION));
                    // Pointer arithmetic goes through ToInt64 so the same code steps correctly in
                    // both 32-bit and 64-bit processes.
                    ptrPartInfo = new IntPtr(ptrPartInfo.ToInt64() + Marshal.SizeOf(typeof(PARTITION_INFORMATION)));
                }
            }
            // Safe to free here because PtrToStructure has already copied every entry into
            // tempPartList.
            Marshal.FreeHGlobal(ptrPartList);
            partList = tempPartList;
            return r;
        }

        public static int RegisterDrv([MarshalAs(UnmanagedType.LPWStr)] string sourceDir, [MarshalAs(UnmanagedType.LPWStr)] string destDir) {
            if (WindowsInfo.Instance.Is64Bit)
                return RegisterDrv_x64(sourceDir, destDir);
            return RegisterDrv_x86(sourceDir, destDir);
        }

        public static int UnRegisterDrv() {
            if (WindowsInfo.Instance.Is64Bit)
                return UnRegisterDrv_x64();
            return UnRegisterDrv_x86();
        }

        public static int CreateDisk(ref VHDCreateParams createParams) {
            if (WindowsInfo.Instance.Is64Bit)
                return CreateDisk_x64(ref createParams);
            return CreateDisk_x86(ref createParams);
        }

        public static int GetGUID([MarshalAs(UnmanagedType.LPWStr)] string fileName, ref GUID guID) {
            if (WindowsInfo.Instance.Is64Bit)
                return GetGUID_x64(fileName, ref guID);
            return GetGUID_x86(fileName, ref guID);
        }

        public static int SetGUID([MarshalAs(UnmanagedType.LPWStr)] string fileName, ref GUID guID) {
            if (WindowsInfo.Instance.Is64Bit)
                return SetGUID_x64(fileName, ref guID);
            return SetGUID_x86(fileName, ref guID);
        }

        public static int GetSerial([MarshalAs(UnmanagedType.LPWStr)] string fileName, int partNum, ref UInt32 serial) {
            if (WindowsInfo.Instance.Is64Bit)
                return GetSerial_x64(fileName, partNum, ref serial);
            return GetSerial_x86(fileName, partNum, ref serial);
        }

        public static int SetSerial([MarshalAs(UnmanagedType.LPWStr)] string fileName, int partNum, UInt32 serial) {
            if (WindowsInfo.Instance.Is64Bit)
                return SetSerial_x64(fileName, partNum, serial);
            return SetSerial_x86(fileName, partNum, serial);
        }

        /// <summary>
        /// Negative codes come from the VHD library and map to fixed texts; zero and positive codes
        /// are treated as Windows error numbers.
        /// </summary>
        public static string ErrorMessage(int error) {
            // The switch covers only -1 through -14; other negatives fall to the default.
            if (error < 0) {
                switch (error) {
                    case -1:
                        return "OS error";

                    case -2:
                        return "Not enougth memory to complete operation";

                    case -3:
                        return "VHD header is bad. Possibly file is corrupted";

                    case -4:
                        return "Invalid drive letter specified";

                    case -5:
                        return "Volume is in use by another process";

                    case -6:
                        return "Incorrect volume size. Posiibly file is corrupted";

                    case -7:
                        return "Compression is not supported. Check if file is compresed";

                    case -8:
                        return "Error reading partition table";

                    case -9:
                        return "Partition with specified number doesn't exist";

                    case -10:
                        return "Unsupported VHD type";

                    case -11:
                        return "Can't read image file";

                    case -12:
                        return "Can't write image file";

                    case -13:
                        return "Trying to write unacceptable data";

                    case -14:
                        return "Driver is already installed";

                    // x8 formats the two's-complement bits, so -20 becomes "Unknown error
                    // 0xffffffec".
                    default:
                        return "Unknown error 0x" + error.ToString("x8");
                }
            }
            // Win32Exception looks up the system message for the code, so this branch depends on
            // the status being a genuine Windows error number.
            return new System.ComponentModel.Win32Exception(error).Message;
        }
        #endregion
    }
}
