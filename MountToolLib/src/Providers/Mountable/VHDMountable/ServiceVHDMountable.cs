/*
 * Adds the VHD-specific members to a service-routed mountable. Mount and unmount go through the UI
 * service as in the base, and each member here forwards to the inner mountable cast to
 * IVHDMountable.
 */
using System;
using System.Runtime.Serialization;

using WelmeVio.Settings;
using MountToolLib.Providers.Mountable;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
	[ClassSetting(ClassSectionType.Section)]
	[Serializable]
	public class ServiceVHDMountable : ServiceMountableBase, IVHDMountable
	{
		public ServiceVHDMountable(Guid taskId, IVHDMountable inner) : base(taskId, inner)
		{
		}

		public ServiceVHDMountable(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// The cast is taken on every call, so it follows any inner mountable the service has
		/// swapped in.
		/// </summary>
		protected IVHDMountable Inner { get { return inner as IVHDMountable; } }

		public string SourcePath
		{
			get { return Inner.SourcePath; }
			set { Inner.SourcePath = value; }
		}

		public IMountablePartition[] MountableVolumes { get { return Inner.MountableVolumes; } }

		public bool MountViaDifferencingVhd
		{
			get { return Inner.MountViaDifferencingVhd; }
			set { Inner.MountViaDifferencingVhd = value; }
		}

		public void Reconnect(string child, string parent) { Inner.Reconnect(child, parent); }
		public string GetParent(string child) { return Inner.GetParent(child); }
		public void CreateDifferencing(string child, string parent) { Inner.CreateDifferencing(child, parent); } 

		public int MountableVolumeNumberStartsFrom { get { return Inner.MountableVolumeNumberStartsFrom; } }
	}
}
