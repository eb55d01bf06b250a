using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using WelmeVio.Functional;
using MountToolLib.Mountables;
using MountToolLib.Providers.VHD;
using MountToolLib.Providers.VSS;

namespace MountToolLib.Providers.SystemBackup
{
	/// <summary>A backup set in a folder: &lt;root&gt;\WindowsImageBackup\&lt;machine&gt;\Backup yyyy-MM-dd HHmmss\.</summary>
	[Serializable]
	public class SimplePathBackupProperties : IBackupLocationProperties
	{
		private string machine;
		private string backupSet;
		private DateTime restorePoint;

		public SimplePathBackupProperties(string machine, string backupSet)
		{
			this.machine = machine;
			this.backupSet = backupSet;
			if (!DateTime.TryParseExact(System.IO.Path.GetFileName(backupSet), "'Backup 'yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out restorePoint))
				restorePoint = Directory.GetCreationTime(backupSet);
		}

		public DateTime RestorePoint { get { return restorePoint; } }
		public bool IsVSSBackup { get { return false; } }
		public string OriginatingMachine { get { return machine; } }
		public string BackupPath { get { return backupSet; } }
		public string FullDataPath { get { return backupSet; } }
	}

	/// <summary>The backup sets under a folder.</summary>
	public class SimplePathBackupInformation
	{
		private List<IBackupLocationProperties> backups = new List<IBackupLocationProperties>();

		public SimplePathBackupInformation(string path)
		{
			string images = System.IO.Path.Combine(path, "WindowsImageBackup");
			if (!Directory.Exists(images))
				return;
			foreach (string machine in Directory.GetDirectories(images))
			{
				foreach (string backupSet in Directory.GetDirectories(machine, "Backup *"))
					backups.Add(new SimplePathBackupProperties(System.IO.Path.GetFileName(machine), backupSet));
			}
		}

		public List<IBackupLocationProperties> Backups
		{
			get { return backups; }
		}
	}

	/// <summary>One machine's backup at one restore point, read from its metadata.</summary>
	public class SystemBackupInformation
	{
		private static readonly Dictionary<VSSWriter, string> writerIds = new Dictionary<VSSWriter, string>();

		private IBackupLocationProperties properties;

		static SystemBackupInformation()
		{
			writerIds[VSSWriter.HyperV] = "66841cd4-6ded-4f4b-8f17-fd23f8ddc3de";
		}

		public SystemBackupInformation(IBackupLocationProperties properties)
		{
			this.properties = properties;
		}

		/// <summary>The metadata the writer left in the backup (..._Writer&lt;writer id&gt;.xml), or null.</summary>
		private string WriterMetadata(VSSWriter writer)
		{
			string directory = VHDBackupHelper.GetVHDBackupDirectory(properties.OriginatingMachine, properties.BackupPath);
			return VHDBackupHelper.SearchFilePath(directory, "*_Writer" + writerIds[writer] + ".xml");
		}

		/// <summary>Whether the backup holds the components of the writer.</summary>
		public bool HasWriter(VSSWriter writer)
		{
			return WriterMetadata(writer) != null;
		}

		/// <summary>
		/// The machine's drives, from the components metadata, else from the local volumes that
		/// match the backed-up ones, else one drive that tries each backed-up VHD.
		/// </summary>
		public IBackupInformation GetBackupInformation()
		{
			string machine = properties.OriginatingMachine;
			Maybe<VHDBackupInformation_XMLComponent> information = VHDBackupInformation_XMLComponent.Find(machine, properties.BackupPath);
			if (!information.HasValue)
				information = VHDBackupInformation_FromLocalVolumes.Match(machine, properties.BackupPath);
			if (!information.HasValue)
				information = VHDBackupInformation_DelayedBruteForce.Populate(machine, properties.BackupPath);

			DriveVolumeInfo[] hostVolumes = information.Value.Drives;
			List<IMountableDrive> drives = new List<IMountableDrive>();
			foreach (DriveVolumeInfo drive in hostVolumes)
				drives.Add(new MountableDrive(drive, properties));
			string name = string.IsNullOrEmpty(information.Value.MachineName) ? machine : information.Value.MachineName;

			// The guests of a Hyper-V host, each disk of them mounted from inside the host's volumes.
			List<IBackupInformation> guests = new List<IBackupInformation>();
			if (HasWriter(VSSWriter.HyperV))
			{
				foreach (GuestVHDBackupInformation guest in GuestVHDBackupInformation.FromWriterMetadata(VHDBackupHelper.GetXMLDocument(WriterMetadata(VSSWriter.HyperV))))
				{
					List<IMountableDrive> guestDrives = new List<IMountableDrive>();
					foreach (DriveVolumeInfo disk in guest.Drives)
						guestDrives.Add(new GuestMountableDrive(hostVolumes, properties, guest, disk.LogicalPath));
					guests.Add(new HyperVGuestMachineBackup(guest, name, properties.RestorePoint, guestDrives.ToArray()));
				}
			}
			return new MachineBackup(name, properties.RestorePoint, drives.ToArray(), guests.ToArray());
		}
	}
}

namespace MountToolLib.Providers.Naming
{
	/// <summary>Orders restore points from the oldest.</summary>
	public class BackupLocationPropertiesComparer : IComparer<IBackupLocationProperties>
	{
		public int Compare(IBackupLocationProperties x, IBackupLocationProperties y)
		{
			return x.RestorePoint.CompareTo(y.RestorePoint);
		}
	}
}
