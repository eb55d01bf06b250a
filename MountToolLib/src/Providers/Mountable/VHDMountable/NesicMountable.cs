using System;
using System.IO;
using System.Runtime.Serialization;
using WelmeVio.Logging;
using MountToolLib.Providers.Mountable.VHDMountable.Nesic;

namespace MountToolLib.Providers.Mountable.VHDMountable {
	/// <summary>
	/// A VHD Mounter that uses the Nesic VHD API
	/// </summary>
	[Serializable]
	[WelmeVio.Settings.ClassSetting(WelmeVio.Settings.ClassSectionType.Object)]
	public class NesicMountable : BaseMountable, IVHDMountable, IMountable {
        [WelmeVio.Settings.Setting]
		private string vhd; // Source of VHD mounted (i.e. entire chain)

        [WelmeVio.Settings.Setting]
		private string differencingVhd; // Temp vhd used as child of source

        [WelmeVio.Settings.Setting]
		private Boolean mountViaDifferencingVhd = false; // Do not use a temp dif for mounting

        [WelmeVio.Settings.Setting]
		private string exposedPath;

	    #region IVHDMounter Members
	    public bool MountViaDifferencingVhd {
	        get {
	            return mountViaDifferencingVhd;
	        }
	        set {
	            mountViaDifferencingVhd = value;
	        }
	    }


        /// <summary>
		/// Returns the last VHD mounted by this mountable.  This returns differencingVhd if 
		/// mountViaDifferencing is set.
		/// </summary>
		public string MountedVhd {
			// Null when mounting via a differencing disk, either before Mount has created it or
			// after Unmount has deleted it.
			get {
                if (!MountViaDifferencingVhd) {
                    return vhd; // Mount the source
                }
                return differencingVhd;// Mount the differencing vhd as source
			}
		}

        /// <summary>
        /// Volume numbering for this mountable starts at 1.
        /// </summary>
        public int MountableVolumeNumberStartsFrom {
            get {
                return 1;
            }
        }
        #endregion

        public static bool IsAPIAvailable() {
            return NesicWrapper.Instance.IsDriverInstalled;
        }
        [WelmeVio.Settings.Setting]
        private MountablePartitionNesic[] mountableVolumes = new MountablePartitionNesic[0];

	    public NesicMountable() {
		}

		public NesicMountable(SerializationInfo info, StreamingContext context) : base(
			info, context) {
		}
	
	    public override bool DoesStatusReflectReality() {
	        return true;
	    }


	    #region IMountable Members
	    public IMountablePartition[] MountableVolumes {
	        get {
	            return mountableVolumes;
	        }
	    }
	
	    public string SourcePath {
	        get {
	            return vhd;
	        }
	        set {
	            vhd = value;
	        }
	    }

        public string ExposedPath {
            get {
                return exposedPath;
            }
            set {
                exposedPath = value;
            }
        }
	
	    public void Reconnect(string childPath, string parentPath) {
            EventLog.AlternateLog("NesicMountable", String.Format("WARNING: Nesic can't reconnect '{0}' to '{1}'", childPath, parentPath));
		}
	
	    public string GetParent(string childPath) {
            EventLog.AlternateLog("NesicMountable", String.Format("WARNING: Nesic can't get parent for '{0}'", childPath));
	        return null;
		}
	
	    public void CreateDifferencing(string childPath, string parentPath) {
            NesicWrapper.Instance.CreateDiffVHD(childPath, parentPath);
	    }

        // Explicit implementation to make some properties read-only to UI devel on mount
        string IMountable.SourcePath {
            get {
                return vhd;
            }
        }
        /// <summary>
        /// The child disk is created and OnDataChanged is raised before mounting, so the stored
        /// settings already name the temp file that Unmount must delete. On a failed mount, Unmount
        /// removes that file and the original exception is rethrown.
        /// </summary>
        public void Mount() {
			// If mountViaDifferenceing then create a difference as child of source
            if (MountViaDifferencingVhd) {
				differencingVhd = GetTempMountPath();
                CreateDifferencing(differencingVhd, vhd);
				OnDataChanged();
			}
            try {
                MountVHD(MountedVhd);
			} catch (Exception ex) {
                EventLog.AlternateLog("NesicMountable", ex.ToString());
				isMounted = false;
				Unmount();
				throw;
			}
			isMounted = true;

		}

		/// <summary>
		/// DeleteMountableVHD only touches differencingVhd, so the source image is never deleted
		/// here.
		/// </summary>
		public override void Unmount() {
			// Volumes are released before the disk, as MSAPIMountable does.
			foreach (IMountable unmountableVolume in mountableVolumes) {
				try { unmountableVolume.Unmount(); }
				catch { }
			}
			if (!string.IsNullOrEmpty(MountedVhd))
            {
                DeleteMountableVHD();
            }
			isMounted = false;
		}
	    #endregion


		/// <summary>
		/// Generates a name for a temporary vhd as differencing for mounting
		/// </summary>
		private string GetTempMountPath() {
			// GetTempFileName creates an empty file to reserve a unique name. That file is deleted
			// and the name gets a suffix, for example "tmp1A2.tmp" becomes
			// "tmp1A2.tmp_difference.vhd", leaving the path free for the new child.
			string temppath = Path.GetTempFileName();
			File.Delete(temppath);
			return temppath + "_difference.vhd";
		}

		private void MountVHD(string vhdToMount) {
			// Partitions are read from the source image, but each partition object is bound to
			// MountedVhd, which is the temporary child when one is used.
			NesicPartitionList nesicPartitionList = new NesicPartitionList(vhd);
			int numFormattedPartitions = nesicPartitionList.NumberOfFormattedPartitions;
			int numUnformattedPartitions = nesicPartitionList.NumberOfUnformattedPartitions;
			if (numFormattedPartitions == 0) {
				throw new InvalidVHDException("The selected vhd doesn't contain any formatted volumes");
			}
            EventLog.AlternateLog("NesicMountable", String.Format("VHD has {0} partitions at '{1}'", numFormattedPartitions, vhd));

			// Reached only when there is at least one formatted partition, so a rejected image
			// leaves the previous volume list as it was.
			mountableVolumes = new MountablePartitionNesic[numFormattedPartitions];
			int mountableVolumeCounter = 0;
			PARTITION_INFORMATION[] partitions = new System.Collections.Generic.List<PARTITION_INFORMATION>(nesicPartitionList.GetAllFormattedPartitions()).ToArray();
			foreach (PARTITION_INFORMATION partition in partitions) {
				mountableVolumes[mountableVolumeCounter] = new MountablePartitionNesic(MountedVhd, partition);
				mountableVolumeCounter++;
			}
		}

		/// <summary>
		/// Delete the temp mountable VHD
		/// </summary>
		private void DeleteMountableVHD() {
			if (!string.IsNullOrEmpty(differencingVhd)) {
                EventLog.AlternateLog("NesicMountable", String.Format("Deleting diffencing vhd '{0}'", differencingVhd));
				if (File.Exists(differencingVhd))
					File.Delete(differencingVhd);
				// Cleared and announced so that persisted settings stop naming a deleted file.
				differencingVhd = null;
				OnDataChanged();
			}
		}

	}
}
