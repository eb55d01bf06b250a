/*
 * Abstract base for objects whose mounted flag is stored as a setting and must agree with the
 * system after loading. After deserialization it asks the subclass whether the stored state still
 * holds, and unmounts if it does not. GetMountStatus grades a path as missing, an empty folder, a
 * folder with contents but no imaged computer, or mounted.
 */
using System;
using System.Runtime.Serialization;

using WelmeVio.Settings;
using WelmeVio.IO;
using MountToolLib.Providers.VHD;

namespace MountToolLib.Providers.Mountable
{
	[ClassSetting(ClassSectionType.Section)]
	[Serializable]
	public abstract class BaseMountable : DataChangedSettingsObject
	{
		[Setting]
		protected bool isMounted;
		public bool IsMounted { get { return isMounted; } }

		protected BaseMountable()
		{
		}

		public BaseMountable(SerializationInfo info, StreamingContext context): base(info, context)
		{
		}

		public override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			EnsureStatusReflectsReality();
		}

		public abstract bool DoesStatusReflectReality();
		public abstract void Unmount();

		/// <summary>
		/// A path with no volume mounted on it, no DOS device and no contents is PathExists.
		/// Otherwise, if a VHD is expected and no imaged computers are found, the result is
		/// PathHasContents, else Mounted.
		/// </summary>
		protected MountStatusIs GetMountStatus(string ExposedPath, bool ShouldHaveVHD)
		{
			if (!VHDBackupHelper.DirectoryExists(ExposedPath))
			{
				return MountStatusIs.NotMounted;
			}

			if (string.IsNullOrEmpty(Volume.GetVolumeNameFromMountPoint(ExposedPath.TrimEnd(new char[] { '\\' }) + "\\")))
			{
				if (string.IsNullOrEmpty(Volume.QueryDosDevice(ExposedPath.TrimEnd(new char[] { '\\' }))) && !VHDBackupHelper.FolderHasContents(ExposedPath))
				{
					return MountStatusIs.PathExists;
				}
			}

			if (ShouldHaveVHD && VHDBackupHelper.NumberOfComputersImagedInPath(ExposedPath) == 0)
				return MountStatusIs.PathHasContents;
			else
				return MountStatusIs.Mounted;
		}

		public void EnsureStatusReflectsReality()
		{
			if(!DoesStatusReflectReality())
			{
				Unmount();
			}
		}
	}
}
