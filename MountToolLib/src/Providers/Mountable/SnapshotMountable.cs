using System;
using System.Runtime.Serialization;
using WelmeVio.Replicator;
using WelmeVio.VSSInterop;
using WelmeVio.Globalization;
using WelmeVio.IO;
using WelmeVio.Settings;
using WelmeVio.Logging;
using WelmeVio.Traverser;

namespace MountToolLib.Providers.Mountable
{
	/// <summary>
	/// Wrapper for a locally mounted vss shadow copy
	/// </summary>
	[Serializable]
	[ClassSetting(ClassSectionType.Object)]
	public class SnapshotMountable : BaseMountable, ISnapshotMountable
	{
		[LocalizedSetting]
		private static string lsExCannotChangeMountPoint = "Cannot change the mount point while mounted";

		private const string SHADOW_COPY_PATH_ROOT = @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy";

		private bool? isClientAccessible;

		[Setting]
		private Guid snapshotGuid;
		[Setting]
		private string snapshotRoot;
		[Setting]
		private string exposedPath;
		/// <summary>
		/// If the mount wasn't given an absolute mount path (as might be the case when
		/// using a network mount point), when the drive successfully mounts we
		/// store the chosen drive letter or other mount point here.
		/// </summary>
		[Setting]
		private string tempExposedPath;
		[Setting]
		private DriveLetter currentSourceDrive;
		[Setting]
		private DateTime snapshotTimeUTC;

		/// <summary>
		/// Shadow copy id of the snapshot that this is based on.
		/// </summary>
		public Guid SnapshotGuid
		{
			get { return snapshotGuid; }
		}

		/// <summary>
		/// Root path as recorded by the shadow copy service for this snapshot.
		/// (\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy#, where # is the
		/// unique id for this snapshot)
		/// </summary>
		public string SnapshotRoot
		{
			get { return snapshotRoot; }
		}

		string IMountable.SourcePath
		{
			get
			{
				return this.SnapshotRoot;
			}
		}
		
		/// <summary>
		/// The path where the snapshot is exposed on the local computer
		/// (if exposing it as a drive letter)
		/// </summary>
		public string ExposedPath
		{
			get
			{
				if (string.IsNullOrEmpty(exposedPath))
				{
					return this.tempExposedPath;
				}
				else
				{
					return exposedPath;
				}
			}
			set
			{
				if (IsMounted)
				{
					throw new ApplicationException(lsExCannotChangeMountPoint);
				}
				exposedPath = value;
			}
		}

		/// <summary>
		/// Constructs a new SnapshotMountable based on the properties of
		/// a VSS snapshot copy.
		/// </summary>
		/// <param name="props"></param>
		public SnapshotMountable(IVSSBackupLocationProperties props)
		{
			snapshotGuid = props.VssSnapshotGuid;
			snapshotRoot = GetSnapshotRoot(props.DeviceSnapshotPath);
			currentSourceDrive = props.CurrentSourceDrive;
			// Stored in UTC because the @GMT path token uses UTC.
			snapshotTimeUTC = props.RestorePoint.ToUniversalTime();
		}

		/// <summary>
		/// Constructs a new SnapshotMountable based on the properties of
		/// a VSS snapshot copy, specifying the path to expose the snapshot to.
		/// </summary>
		/// <param name="props"></param>
		public SnapshotMountable(IVSSBackupLocationProperties props, string exposedPath)
			: this(props)
		{
			this.exposedPath = exposedPath;
		}

		/// <summary>
		/// Construct from serialization context.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public SnapshotMountable(SerializationInfo info, StreamingContext context): base(info, context)
		{}

		static SnapshotMountable()
		{
			// Loads localized strings such as lsExCannotChangeMountPoint before first use.
			LocalizedSettings.Load(typeof(SnapshotMountable));
		}

		/// <summary>
		/// Verifies that the mounted drive status is as expected.
		/// </summary>
		/// <returns></returns>
		public override bool DoesStatusReflectReality()
		{
			// Client-accessible snapshots are never exposed, so their status always counts as
			// consistent.
			if (IsClientAccessible)
			{
				// we dont care what the mount status is - it's client accessible
				return true;
			}

			MountStatusIs mountStatus = GetMountStatus(ExposedPath, true);
			if (!IsMounted && mountStatus == MountStatusIs.NotMounted)
			{
				return true;
			}
			else if (IsMounted && mountStatus == MountStatusIs.Mounted)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns if the given snapshot properties are client accessible.
		/// </summary>
		public static bool IsClientAccessibleVSS(IVssSnapshotProperties props)
		{
			return (props.SnapshotAttributes & VssVolumeSnapshotAttributes.ClientAccessible) == VssVolumeSnapshotAttributes.ClientAccessible;
		}

		#region ISnapshotMountable Members

		/// <summary>
		/// Gets the path of the client accessible snapshot copy
		/// </summary>
		/// <returns></returns>
		public string GetClientAccessiblePath()
		{
			// Builds the administrative share of the source drive, followed by @GMT- and the UTC
			// snapshot time in yyyy.MM.dd-HH.mm.ss form.
			return string.Format(@"\\localhost\{0}$\@GMT-{1:yyyy.MM.dd-HH.mm.ss}\", this.currentSourceDrive.Letter, this.snapshotTimeUTC);
		}

		/// <summary>
		/// Exposes the snapshot, unexposing it first in case it was still exposed.
		/// </summary>
		public void Mount()
		{
			IVssQuery vssQuery = VssFactory.CreateForQuery();

			if (IsClientAccessible)
			{
				tempExposedPath = GetClientAccessiblePath();
				EventLog.AlternateLog("SnapshotMountable", string.Format("Client accessible snapshot '{0}' is exposed as '{1}'",
					this.snapshotGuid,
					this.tempExposedPath));

				// no need to expose it via vss functions, it is already accessible!
				isMounted = true;
				return;
			}

			// Unexposes first in case an earlier session left the snapshot exposed.
			vssQuery.UnexposeSnapshot(this.snapshotGuid);

			// Without a fixed path, an empty temp directory becomes the mount point, and
			// ExposedPath falls back to it.
			if (string.IsNullOrEmpty(this.ExposedPath))
			{
				tempExposedPath = GetTempMountPath();
			}
			EventLog.AlternateLog("SnapshotMountable", string.Format("Exposing snapshot '{0}' at '{1}'",
				this.snapshotGuid,
				this.tempExposedPath));
			vssQuery.ExposeSnapshot(this.snapshotGuid, ExposureType.DriveLetter, this.ExposedPath);
			MountStatusIs mountStatus = GetMountStatus(this.ExposedPath, true);
			if (mountStatus == MountStatusIs.Mounted)
			{
				isMounted = true;
			}
			else
			{
				// A failed exposure is undone rather than thrown, and IsMounted stays false.
				Unmount();
			}
		}
		/// <summary>
		/// Hides the snapshot, deleting the temporary mount point path
		/// if one was used.
		/// </summary>
		public override void Unmount()
		{
			EventLog.AlternateLog("SnapshotMountable", string.Format("Unexposing snapshot '{0}' from '{1}'",
				this.snapshotGuid,
				this.tempExposedPath));

			if (IsClientAccessible)
			{
				// no need to unexpose anything as we never exposed it first.
				this.isMounted = false;
				return;
			}

			IVssQuery vssQuery = VssFactory.CreateForQuery();
			if (this.GetMountStatus(this.ExposedPath, true) > MountStatusIs.PathExists)
			{
				vssQuery.UnexposeSnapshot(this.snapshotGuid);
			}

			if (!string.IsNullOrEmpty(this.tempExposedPath))
			{
				// A non-recursive delete removes only an empty directory. Errors are ignored. The
				// next mount makes a new one.
				try { System.IO.Directory.Delete(this.tempExposedPath); }
				catch { }
				this.tempExposedPath = null;
			}

			this.isMounted = false;
		}
		/// <summary>
		/// Gets whether or not this snapshot is client accessible.
		/// </summary>
		public bool IsClientAccessible
		{
			get
			{
				// VSS is queried once per instance, and the result is cached.
				if (!this.isClientAccessible.HasValue)
				{
					IVssQuery vssQuery = VssFactory.CreateForQuery();
					IVssSnapshotProperties props = vssQuery.GetSnapshotProperties(this.snapshotGuid);
					this.isClientAccessible = IsClientAccessibleVSS(props);
				}
				return this.isClientAccessible.Value;
			}
		}
		#endregion

		#region Translate snapshot paths to exposed paths
		/// <summary>
		/// Translates the given snapshot path to the exposed path (does not just assume the exposed path is
		/// the same as the original path)
		/// 
		/// e.g.
		/// TranslatePath(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy12\docs\test.txt")
		/// -> 
		/// @"E:\docs\test.txt" (if the snapshot is exposed on E:)
		/// </summary>
		/// <param name="fromPath"></param>
		/// <returns></returns>
		public string TranslatePath(string fromPath)
		{
			// Paths that are empty or only backslashes come back unchanged.
			if (!IsMounted || fromPath.TrimEnd('\\').Length == 0)
			{
				// not mounted, unable to tell what it should map to
				return fromPath;
			}
			if (!fromPath.StartsWith(SHADOW_COPY_PATH_ROOT, StringComparison.InvariantCultureIgnoreCase))
			{
				// doesn't start with a snapshot path, so just assume that we need to map the path differently
				Path mappedPath = new Path(fromPath);
				// The path is re-rooted under the exposed path, keeping only the part below its
				// own volume root.
				return this.ExposedPath.TrimEnd('\\') + @"\" + mappedPath.PathWithoutVolumeRoot.LogicalPath;
			}

			if (!fromPath.StartsWith(this.snapshotRoot, StringComparison.Ordinal)
				|| (fromPath.Length > this.snapshotRoot.Length && char.IsDigit(fromPath, this.snapshotRoot.Length)))
			{
				// the supplied path must match this snapshot (a longer copy number is another snapshot) - otherwise, it's not ours and we dont know how to translate it
				return fromPath;
			}

			// strip off the base path of this snapshot and its separator, and replace it with the exposed path
			return this.ExposedPath.TrimEnd('\\') + @"\" + fromPath.Substring(Math.Min(fromPath.Length, this.snapshotRoot.Length + 1));
		}

		/// <summary>
		/// Evaluates the path against the root of the snapshot, and returns the portion of path
		/// that is relative to the snapshot root.
		/// 
		/// e.g.
		///   GetRelativePathFromSnapshotRoot(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3\documents")
		///   returns "documents"
		/// </summary>
		/// <param name="snapshotPath"></param>
		/// <returns></returns>
		public string GetRelativePathFromSnapshotRoot(string snapshotPath)
		{
			if (!this.IsSnapshotPath(snapshotPath))
			{
				return snapshotPath;
			}

			return snapshotPath.Substring(this.GetSnapshotRoot(snapshotPath).Length).TrimStart('\\');
		}

		/// <summary>
		/// Gets whether or not the given path is a snapshot path.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public virtual bool IsSnapshotPath(string path)
		{
			// The prefix match is case-sensitive.
			return path.StartsWith(SHADOW_COPY_PATH_ROOT);
		}

		/// <summary>
		/// Evaluates the given path as a snapshot root, extracting the root portion of path.
		/// 
		/// e.g.
		///   GetSnapshotRoot(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy44\Documents\hello.txt")
		/// returns
		///   @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy44"
		/// 
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public virtual string GetSnapshotRoot(string path)
		{
			if (path == null || !this.IsSnapshotPath(path))
			{
				return path;
			}

			path = path.TrimEnd('\\') + @"\";
			// The appended backslash ensures IndexOf finds one, so a bare root such as
			// "...ShadowCopy44" is returned whole. Searching from the end of the prefix keeps the
			// copy number.
			return path.Substring(0, path.IndexOf('\\', SHADOW_COPY_PATH_ROOT.Length));
		}

		#endregion

		/// <summary>
		/// Generates an unused random temporary filename with
		/// no extension and makes a directory with the same name,
		/// returning the temporary path.
		/// </summary>
		/// <returns></returns>
		public static string GetTempMountPath()
		{
			// GetTempFileName reserves a unique name. Its file is replaced by a directory of the
			// same name.
			string tempPath = System.IO.Path.GetTempFileName();
			System.IO.File.Delete(tempPath);
			System.IO.Directory.CreateDirectory(tempPath);
			return tempPath;
		}
	}
}
