/*
 * Serializable records that describe one backed-up machine: its name, the time of the snapshot,
 * and the drives and guest backups found in it. HyperVGuestMachineBackup narrows this to a guest
 * found on a host. It takes its name from the guest backup information, has no nested guests, and
 * builds its display string from a localizable pattern naming both guest and host.
 */
using System;
using WelmeVio.Functional;
using WelmeVio.Globalization;
using WelmeVio.IO;
using MountToolLib.Providers;
using MountToolLib.Mountables;
using MountToolLib.Providers.Mountable;
using MountToolLib.Providers.VHD;

namespace MountToolLib.Mountables
{
    [Serializable]
    public class MachineBackup : IBackupInformation
    {
        private string originalMachine;
        private DateTime dateOfSnapshot;
        /// <summary>
        /// Arrays are kept as passed; the accessors return these same arrays.
        /// </summary>
        private IMountableDrive[] availableDrives;
        private IBackupInformation[] availableGuests;

        public MachineBackup(string originalMachine, DateTime dateOfSnapshot,
            IMountableDrive[] availableDrives, IBackupInformation[] availableGuests)
        {
            this.originalMachine = originalMachine;
            this.dateOfSnapshot = dateOfSnapshot;
            this.availableDrives = availableDrives;
            this.availableGuests = availableGuests;
        }


        public IMountableDrive[] AvailableDrives
        {
            get { return this.availableDrives; }
        }


        public IBackupInformation[] AvailableGuests
        {
            get { return this.availableGuests; }
        }


        public DateTime DateTime
        {
            get { return dateOfSnapshot; }
        }


        public string OriginalMachineName
        {
            get { return this.originalMachine; }
        }

        
        /// <summary>
        /// The machine is shown by its original name alone.
        /// </summary>
        public override string ToString()
        {
            return this.OriginalMachineName;
        }
    }

    [Serializable]
    public class HyperVGuestMachineBackup : MachineBackup
    {
        [LocalizedSetting] 
        private static string lsGuestOnHost = "{0} on {1}";

        private GuestVHDBackupInformation guestInfo;
        private string hostMachine;

        //For MountableDrive.GetMountRootInfo
        private IMountable hostXmlMountable;

        /// <summary>
        /// Static constructor to load up localizable strings.
        /// </summary>
        static HyperVGuestMachineBackup()
        {
            // Runs before the type is first used, so the localized pattern is loaded before
            // ToString reads it.
            LocalizedSettings.Load(typeof (HyperVGuestMachineBackup));
        }

        #region accessors
      
        public string GuestMachine
        {
            get 
            { 
                return this.guestInfo.MachineName; 
            }
        }


        public string HostMachine
        {
            get 
            { 
                return this.hostMachine; 
            }
        }

        #endregion

        /// <summary>
        /// The base gets the guest's machine name and an empty guest array, since a guest has no
        /// guests of its own.
        /// </summary>
        public HyperVGuestMachineBackup(GuestVHDBackupInformation guestInfo, string hostMachine, DateTime dateOfSnapshot, IMountableDrive[] availableDrives) 
            : base(guestInfo.MachineName, dateOfSnapshot, availableDrives, new IBackupInformation[0])
        {
            this.guestInfo = guestInfo;
            this.hostMachine = hostMachine;
        }

        public IBackupInformation GetHyperVSnapshotTree()
        {
            return null;
        }

        public void CleanupHyperVSnapshotTree()
        {
            // Unmounts only when a host mountable has been set.
            if (hostXmlMountable != null)
            {
                hostXmlMountable.Unmount();
            }
        }


        public override string ToString()
        {
            return string.Format(lsGuestOnHost, this.guestInfo.MachineName, this.hostMachine);
        }
    }
}
