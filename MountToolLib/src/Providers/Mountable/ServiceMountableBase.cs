/*
 * Wraps an inner mountable and routes mount and unmount through the UI service first. The service
 * may handle a request itself and hand back a replacement mountable, which then becomes the inner
 * one. Otherwise the inner mountable is mounted or unmounted directly. Every other member reads
 * from the inner mountable. ServiceSnapshotMountable adds snapshot members by casting that inner
 * object.
 */
using WelmeVio.Settings;
using System.Runtime.Serialization;
using System;

namespace MountToolLib.Providers.Mountable
{
	[ClassSetting(ClassSectionType.Section)]
	[Serializable]
	public abstract class ServiceMountableBase : DataChangedSettingsObject, IMountable
	{
		[Setting]
		private Guid taskId;

		[Setting]
		protected IMountable inner;

		public ServiceMountableBase(Guid taskId, IMountable inner)
		{
			this.taskId = taskId;
			this.inner = inner;
		}
		public ServiceMountableBase(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public void Mount() {
			ExposeMountableEventArgs evt = new ExposeMountableEventArgs(taskId, inner);
			MountToolUIService.Instance.RequestExposeMountable(evt);
			// Replacing the inner object only when the request was handled keeps it pointing at
			// whatever the service now exposes.
			if (evt.IsHandled)
				inner = evt.Mountable;
			else
				inner.Mount();
		}
		public void Unmount() {
			UnexposeMountableEventArgs evt = new UnexposeMountableEventArgs(taskId, inner);
			MountToolUIService.Instance.RequestUnexposeMountable(evt);
			if (evt.IsHandled)
				inner = evt.Mountable;
			else
				inner.Unmount();
		}
		public void EnsureStatusReflectsReality()
		{
			inner.EnsureStatusReflectsReality();
		}
		public bool IsMounted { get { return inner.IsMounted; } }

		public string SourcePath { get { return inner.SourcePath; } }
		public string ExposedPath { get { return inner.ExposedPath; } set { inner.ExposedPath = value; } }

	}

	[ClassSetting(ClassSectionType.Section)]
	[Serializable]
	public class ServiceSnapshotMountable : ServiceMountableBase, ISnapshotMountable
	{
		public ServiceSnapshotMountable(Guid taskId, ISnapshotMountable inner) : base(taskId, inner)
		{
		}
		public ServiceSnapshotMountable(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Each snapshot member below reads through this cast, which is taken afresh from the
		/// stored inner object on every call.
		/// </summary>
		protected ISnapshotMountable Inner { get { return inner as ISnapshotMountable; } }

		public Guid SnapshotGuid { get { return Inner.SnapshotGuid; } }
		public string SnapshotRoot { get { return Inner.SnapshotRoot; } }

		public string GetClientAccessiblePath()
		{
			return Inner.GetClientAccessiblePath();
		}
		public bool IsClientAccessible
		{
			get { return Inner.IsClientAccessible; }
		}

		public string TranslatePath(string fromPath) { return Inner.TranslatePath(fromPath); }
		public string GetRelativePathFromSnapshotRoot(string snapshotPath) { return Inner.GetRelativePathFromSnapshotRoot(snapshotPath); }

		
		#region ISnapshotMountable Members

		public bool IsSnapshotPath(string path) { return Inner.IsSnapshotPath(path); }
		public string GetSnapshotRoot(string path) { return Inner.GetSnapshotRoot(path); }

		#endregion
	}
}
