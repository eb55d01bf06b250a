/*
 * Mounts VHD files through one of two back ends, MSAPIMountable and NesicMountable, and falls back
 * from the first to the second on back-end or non-NTFS errors. The constructor picks which back
 * ends exist from registry switches and availability checks, and mounted names the one in use.
 * Setters copy values to both back ends. A fallback also opens a five-minute avoidance window,
 * static and guarded by a lock, during which new instances start on NesicMountable.
 */
using System;
using System.Runtime.Serialization;

using WelmeVio.Settings;
using WelmeVio;
using WelmeVio.Win32;
using WelmeVio.Technical;
using WelmeVio.IO;

using Microsoft.Win32;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
	[ClassSetting(ClassSectionType.Section)]
	[Serializable]
	public class CombinedVHDMountable : BaseMountable, IVHDMountable
	{
		#region Config
		/// <summary>
		/// A missing, empty or unreadable value allows the back end. Any other value allows it only
		/// if it starts with t in any case, so True does and yes does not.
		/// </summary>
		private static bool AllowMSAPI { get {
			bool allowMSAPI = true;
			try{
				string value = RegistryKeyEx.GetStringValue(RegistryHive.LocalMachine, @"SOFTWARE\Cortex I.T\BackupAssist", "AllowMSHyperVAPI");
				if(!String.IsNullOrEmpty(value)) {
					if(!value.ToLower().StartsWith("t")) allowMSAPI = false;
				}
			} catch{}
			return allowMSAPI;
		} }
		private static bool AllowNesic { get {
			bool allowNesic = true;
			try{
				string value = RegistryKeyEx.GetStringValue(RegistryHive.LocalMachine, @"SOFTWARE\Cortex I.T\BackupAssist", "AllowNesic");
				if(!String.IsNullOrEmpty(value)) {
					if(!value.ToLower().StartsWith("t")) allowNesic = false;
				}
			} catch{}
			return allowNesic;
		} }
		#endregion

		[NonSetting]
		private MSAPIMountable msapi;
		[NonSetting]
		private NesicMountable nesic;

		[NonSetting]
		private static object lockMe;
		[NonSetting]
		private static DateTime avoidMsapiFrom;
		[NonSetting]
		private static TimeSpan avoidMsapiForHowLong;

		[Setting]
		private IVHDMountable mounted;
		
		public CombinedVHDMountable()
		{
			if (AllowMSAPI && MSAPIMountable.IsAPIAvailable())
				msapi = new MSAPIMountable();

			if (AllowNesic && NesicMountable.IsAPIAvailable())
				nesic = new NesicMountable();

			// With neither back end allowed and available, MSAPIMountable is used anyway, so
			// mounted is never left null.
			if (msapi == null && nesic == null)
				msapi = new MSAPIMountable();

			// NesicMountable is chosen when MSAPIMountable is missing or an avoidance window is
			// open.
			mounted = (msapi != null && !ShouldAvoidMSAPI) ? (IVHDMountable)msapi : (IVHDMountable)nesic;
		}

		static CombinedVHDMountable()
		{
			lockMe = new object();
			lock (lockMe)
			{
				avoidMsapiFrom = DateTime.MinValue;
				avoidMsapiForHowLong = TimeSpan.Zero;
			}
		}

		public CombinedVHDMountable(SerializationInfo info, StreamingContext context): base(info, context)
		{
		}

		public string SourcePath
		{
			get
			{
				return mounted.SourcePath;
			}
			set
			{
				// Both back ends receive the value, so a later fallback works on the same source.
				if (nesic != null)
					nesic.SourcePath = value;
				if (msapi != null)
					msapi.SourcePath = value;
			}
		}
		public IMountablePartition[] MountableVolumes
		{
			get
			{
				return mounted.MountableVolumes;
			}
		}
		public bool MountViaDifferencingVhd
		{
			get
			{
				return mounted.MountViaDifferencingVhd;
			}
			set
			{
				if (nesic != null)
					nesic.MountViaDifferencingVhd = value;
				if (msapi != null)
					msapi.MountViaDifferencingVhd = value;
			}
		}
		#region Functions
		public void Reconnect(string child, string parent)
		{
			// Only MSAPIMountable is asked. Without it Reconnect does nothing and GetParent
			// returns null.
			if (msapi != null)
				msapi.Reconnect(child, parent);
		}
		public string GetParent(string child)
		{
			return msapi == null ? null : msapi.GetParent(child);
		}
		public void CreateDifferencing(string child, string parent)
		{
			try
			{
				mounted.CreateDifferencing(child, parent);
			}
			catch (Exception e)
			{
				if (ShouldFallbackOnNesic(e))
				{
					AvoidMSAPIFromNow(TimeSpan.FromMinutes(5));
					nesic.CreateDifferencing(child, parent);
				}
				else
					throw;
			}
		}
		#endregion


		public int MountableVolumeNumberStartsFrom
		{
			get
			{
				return mounted.MountableVolumeNumberStartsFrom;
			}
		}

		public void Mount()
		{
			try
			{
				mounted.Mount();
				isMounted = true;
			}
			catch (Exception e)
			{
				if (ShouldFallbackOnNesic(e))
				{
					// The first back end is unmounted with its errors ignored, then NesicMountable
					// mounts and becomes the one in use. A failure from nesic.Mount propagates to
					// the caller.
					AvoidMSAPIFromNow(TimeSpan.FromMinutes(5));
					try
					{
						mounted.Unmount();
					}
					catch { }
					nesic.Mount();
					isMounted = true;
					mounted = nesic;
				}
				else
					throw;
			}
		}

		#region ExposedPath
		public string ExposedPath
		{
			get
			{
				return mounted.ExposedPath;
			}
			set
			{
				if (nesic != null)
					nesic.ExposedPath = value;
				if (msapi != null)
					((IMountable)msapi).ExposedPath = value;
			}
		}
		#endregion

		private bool ShouldFallbackOnNesic(Exception e)
		{
			// Fallback happens only from MSAPIMountable, only with NesicMountable present, and
			// only for these two exception types.
			if (mounted is NesicMountable) return false;
			if (nesic == null) return false;

			return e is NonNTFSVHDException || e is MSAPIException;
		}

		#region MSAPI Issue
		private bool ShouldAvoidMSAPI
		{
			get
			{
				// True when both back ends exist and less than the window length has passed since
				// the last fallback. Example: with a five-minute window, a fallback at 10:00 gives
				// true at 10:03 and false at 10:06. Before any fallback the length is zero, so the
				// result is false.
				if (nesic == null || msapi == null) return false;

				TimeSpan sub;
				bool avoid;

				lock (lockMe)
				{
					sub = DateTimeEx.SafeSubtractFromNow(avoidMsapiFrom);
					avoid = sub > TimeSpan.Zero && sub < avoidMsapiForHowLong;
				}

				return avoid;
			}
		}
		private void AvoidMSAPIFromNow(TimeSpan forHowLong)
		{
			lock (lockMe)
			{
				avoidMsapiFrom = DateTimeEx.Now;
				avoidMsapiForHowLong = forHowLong;
			}
		}
		#endregion

		public override bool DoesStatusReflectReality()
		{
			// Back ends that are not BaseMountable are taken as accurate.
			if (!(mounted is BaseMountable)) return true;

			return ((BaseMountable)mounted).DoesStatusReflectReality();
		}

		public override void Unmount()
		{
			mounted.Unmount();
			isMounted = false;
		}
	}
}
