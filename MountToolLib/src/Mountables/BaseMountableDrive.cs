/*
 * Abstract base for mountables exposed at a drive letter, tied to a backup location's properties
 * and a task id. Mount and Unmount wrap the subclass's PerformMount and PerformUnmount, update the
 * mounted flag, then raise the data-changed notice. The drive letter can change only while
 * unmounted, and the exposed path is read from it. When a source holds several partitions,
 * HandleMultiVolumes asks subscribers through an event to pick one and turns their answer into a
 * partition number or a cancellation.
 */
using System;
using System.Runtime.Serialization;

using WelmeVio.Technical;
using WelmeVio.Settings;
using WelmeVio.IO;

using MountToolLib.Providers.Mountable;

namespace MountToolLib.Mountables
{
	[ClassSetting(ClassSectionType.Section)]
	[Serializable]
	public abstract class BaseMountableDrive : BaseMountable, IMountableDrive
	{
		[WelmeVio.Globalization.LocalizedSetting]
		static string lsExCannotChangeMountPoint = "Cannot change the mount point while mounted";
		static BaseMountableDrive() { WelmeVio.Globalization.LocalizedSettings.Load(typeof(BaseMountableDrive)); }

		[Setting]
		private Guid taskId;
		public Guid TaskId {get{return taskId;}set{taskId = value;}}

		[Setting]
		protected IBackupLocationProperties properties;

		[Setting]
		private DriveLetter mountedDriveLetter;
		public DriveLetter MountedDriveLetter {
			get
			{
				return mountedDriveLetter;
			}
			set
			{
				// Changing the letter while mounted throws, so callers must unmount first.
				if(IsMounted)
					throw new ApplicationException(lsExCannotChangeMountPoint);
				mountedDriveLetter = value;
			}
		}

		protected BaseMountableDrive(IBackupLocationProperties properties)
		{
			taskId = Guid.NewGuid();
			this.properties = properties;
			isMounted = false;
			mountedDriveLetter = null;
		}

		public BaseMountableDrive(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public abstract string SourcePath { get;}

		public abstract string OriginalSourceString { get;}

		public DateTime OriginalDateTime {
			get
			{
				if(properties != null) return properties.RestorePoint;
				return DateTime.MinValue;
			}
		}

		public ISnapshotMountable GetSnapshotMountable()
		{
			// Non-VSS backups give null. VSS ones get a snapshot mountable keyed by this drive's
			// task id.
			if (!properties.IsVSSBackup) return null;

			return MountToolConfiguration.CreateSnapshotMountable(TaskId, properties as IVSSBackupLocationProperties);
		}

		public virtual void Mount()
		{
			// A second Mount does nothing and raises no notice.
			if (IsMounted) return;
			PerformMount();
			isMounted = true;
			OnDataChanged();
		}
		/// <summary>
		/// Unlike Mount, there is no guard here, so PerformUnmount runs even when already
		/// unmounted.
		/// </summary>
		public override void Unmount()
		{
			PerformUnmount();
			isMounted = false;
			OnDataChanged();
		}

		protected abstract void PerformMount();
		protected abstract void PerformUnmount();

		#region IMountable Members

		string IMountable.ExposedPath
		{
			get
			{
				// Reads the path of the assigned letter, so a letter must have been set.
				return MountedDriveLetter.Path;
			}
			set
			{
				throw new NotSupportedException("Can't set the exposed path of a BaseMountableDrive - set MountedDriveLetter instead");
			}
		}

		#endregion
		#region HandleMultiVolumes

		public event EventHandler<MultipleVolumesEventArgs> HandleMultipleVolumes;
		public virtual void OnHandleMultipleVolumes(MultipleVolumesEventArgs ea)
		{
			if(HandleMultipleVolumes != null) HandleMultipleVolumes(this, ea);
		}

		/// <summary>
		/// Returns true when the chosen partition already reports mounted, and false when a
		/// partition was only chosen. Example: with one partition of index 2, no event is raised
		/// and the result is false with 2. With two partitions and a handler that sets 3 without
		/// mounting, the result is false with 3.
		/// </summary>
		protected bool HandleMultiVolumes(IMountablePartition[] mountables, out int selectedPartitionNum)
		{
			selectedPartitionNum = 0;
			if (mountables.Length == 1)
			{
				selectedPartitionNum = mountables[0].PartitionIndex;
				return false;
			}

			MultipleVolumesEventArgs ea = new MultipleVolumesEventArgs(mountables, MountedDriveLetter);
			OnHandleMultipleVolumes(ea);

			if (ea.IsUserMounted)
			{
				// The notice fires only on this branch, where the selected partition is already
				// mounted.
				OnDataChanged();
				selectedPartitionNum = ea.SelectedPartitionNum;
				return true;
			}
			else if (ea.IsUserSelected)
			{
				selectedPartitionNum = ea.SelectedPartitionNum;
				return false;
			}
			else
				throw new UserCancelledException();
		}
		#endregion
	}
}
