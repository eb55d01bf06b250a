/*
 * Drives MountToolLib as a caller would, inside a temporary root that is also the current
 * directory, where a drive letter is an entry named like "T:". The VHD driver shows partition 1 of
 * x.vhd from the folder x.vhd.p1. Builders write VHD files, backup sets with metadata,
 * differencing disks, guest configurations and VSS snapshot folders in the layout the stubs read.
 * Tests then list backups and mount drives, guests, single VHDs and snapshots through the shared
 * MountToolUIService, checking the files that appear and that letters go away on unmount. The last
 * tests check unmount order, client tracking and mount status on small fakes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using MountToolLib;
using MountToolLib.Providers;
using MountToolLib.Providers.GuestSnapshot;
using MountToolLib.Providers.Mountable;
using MountToolLib.Providers.VSS;
using MountToolLib.Providers.VHD;
using MountToolLib.Services;
using WelmeVio.IO;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Mounts through the library as a caller does, in a working directory of its own where drive
	/// letters are links, with the VHD driver stand-in.
	/// </summary>
	[Collection("Console")]
	public class MountToolLibTests : IDisposable
	{
		private string root = Path.Combine(Path.GetTempPath(), "mount-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Field initializers run before the constructor changes directory, so this captures the
		/// caller's directory for Dispose to restore.
		/// </summary>
		private string previousDirectory = Environment.CurrentDirectory;
		private IMountToolUIService service;

		public MountToolLibTests()
		{
			Directory.CreateDirectory(root);
			Environment.SetEnvironmentVariable("WELMEVIO_DATA", Path.Combine(root, "data"));
			Environment.SetEnvironmentVariable("WELMEVIO_STUBS", Path.Combine(root, "stubs"));
			// Relative names such as "T:" now resolve inside root, so every letter a test mounts
			// appears and disappears there.
			Environment.CurrentDirectory = root;
			service = MountToolUIService.Instance;
			// Instance is shared by all tests, so reservations left by an earlier test are dropped
			// first.
			service.ClearReservedDriveLetters();
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = previousDirectory;
			Directory.Delete(root, true);
		}

		/// <summary>A fixed VHD whose MBR has one partition of the type, and its partition's folder holding hello.txt.</summary>
		public static string MakeVhd(string folder, string name, byte partitionType)
		{
			string vhd = Path.Combine(folder, name);
			// One MiB of disk data, then the 512-byte footer a fixed VHD ends with.
			byte[] disk = new byte[1024 * 1024 + 512];
			// The first MBR partition entry starts at byte 446: type at offset 4, start sector at
			// 8 (2048), sector count at 12 (1); bytes 510 and 511 hold the 55 AA signature.
			disk[446 + 4] = partitionType;
			BitConverter.GetBytes(2048u).CopyTo(disk, 446 + 8);
			BitConverter.GetBytes(1u).CopyTo(disk, 446 + 12);
			disk[510] = 0x55;
			disk[511] = 0xAA;
			// The footer holds the conectix cookie and, at 0x3F, disk type 2, a fixed disk.
			int footer = disk.Length - 512;
			System.Text.Encoding.ASCII.GetBytes("conectix").CopyTo(disk, footer);
			disk[footer + 0x3F] = 2;
			File.WriteAllBytes(vhd, disk);
			// The driver serves partition 1 from this folder, so hello.txt is what a mount of this
			// disk shows.
			Directory.CreateDirectory(vhd + ".p1");
			File.WriteAllText(Path.Combine(vhd + ".p1", "hello.txt"), "hello");
			return vhd;
		}

		private const string VolumeId = "882b76b1-1a8d-45c7-afd6-df3db42c2814";

		/// <summary>A backup set of PC1's C: under <c>backupRoot</c>, with the components metadata that names the volume.</summary>
		public static string MakeBackupSet(string backupRoot, string setName)
		{
			// Laid out as WindowsImageBackup\<machine>\<set name>; the listing reads the set's
			// time from that name.
			string set = Path.Combine(backupRoot, "WindowsImageBackup", "PC1", setName);
			Directory.CreateDirectory(set);
			MakeVhd(set, VolumeId + ".vhd", 0x07);
			// set.txt holds the set's name so a test can tell which set got mounted.
			File.WriteAllText(Path.Combine(set, VolumeId + ".vhd.p1", "set.txt"), setName);
			// The markup names C: with label OS and the GUID that also names the VHD; stored as
			// the metadata attribute, escaped by SetAttribute, it makes the drive list as "C:
			// (OS)".
			string asr = "<AsrSif><System MachineName=\"PC1\"/><FixedVolumes><Volume DosPath=\"C:\" VolumeGuid=\"\\\\?\\Volume{" + VolumeId + "}\\\" Label=\"OS\"/></FixedVolumes></AsrSif>";
			System.Xml.XmlDocument components = new System.Xml.XmlDocument();
			components.LoadXml("<Components><BACKUP_METADATA/></Components>");
			((System.Xml.XmlElement)components.DocumentElement.FirstChild).SetAttribute("metadata", asr);
			components.Save(Path.Combine(set, "0001_Components.xml"));
			return set;
		}

		[Fact]
		public void ListsBackupsInAFolderAndMountsTheLatest()
		{
			MakeBackupSet("backups", "Backup 2026-12-01 030405");
			MakeBackupSet("backups", "Backup 2026-12-08 030405");
			int notChecked;
			List<IBackupInformation> backups = service.GetAvailableBackups(Path.GetFullPath("backups"), SnapshotTypes.All, out notChecked);
			Assert.Equal(2, backups.Count);
			// The time comes from the folder name: 030405 gives 03:04:05.
			IBackupInformation latest = backups.Find(b => b.DateTime == new DateTime(2026, 12, 8, 3, 4, 5));
			Assert.Equal("PC1", latest.OriginalMachineName);
			IMountableDrive drive = latest.AvailableDrives[0];
			Assert.Equal("C: (OS)", drive.OriginalSourceString);

			drive.MountedDriveLetter = new DriveLetter('T');
			service.Mount(drive);
			Assert.Equal("Backup 2026-12-08 030405", File.ReadAllText("T:/set.txt"));
			service.Unmount(drive);
			Assert.False(Directory.Exists("T:"));

			Directory.CreateDirectory("empty");
			// A folder with no backups gives an empty list, not an error.
			Assert.Empty(service.GetAvailableBackups(Path.GetFullPath("empty"), SnapshotTypes.All, out notChecked));
		}

		[Fact]
		public void WithoutMetadataEachBackedUpVhdIsTried()
		{
			string set = MakeBackupSet("plain", "Backup 2026-12-08 030405");
			// Without the components file no metadata names the volume, yet the set's VHD is still
			// found and mounts.
			File.Delete(Path.Combine(set, "0001_Components.xml"));
			int notChecked;
			IMountableDrive drive = service.GetAvailableBackups(Path.GetFullPath("plain"), SnapshotTypes.All, out notChecked)[0].AvailableDrives[0];
			drive.MountedDriveLetter = new DriveLetter('U');
			service.Mount(drive);
			Assert.Equal("Backup 2026-12-08 030405", File.ReadAllText("U:/set.txt"));
			service.Unmount(drive);
			Assert.False(Directory.Exists("U:"));
		}

		[Fact]
		public void RestorePointsAreCappedToTheLatest()
		{
			MakeBackupSet("backups", "Backup 2026-12-01 030405");
			MakeBackupSet("backups", "Backup 2026-12-15 030405");
			MakeBackupSet("backups", "Backup 2026-12-08 030405");
			int notChecked;
			service.MaxRestorePoints = 2;
			try
			{
				List<IBackupInformation> backups = service.GetAvailableBackups(Path.GetFullPath("backups"), SnapshotTypes.All, out notChecked);
				// With a cap of 2 the two newest sets come back newest first, days 15 then 8; the
				// skipped oldest is counted in notChecked.
				Assert.Equal(new[] { 15, 8 }, backups.ConvertAll(b => b.DateTime.Day));
				Assert.Equal(1, notChecked);
			}
			finally
			{
				// Reset even when an assert fails, as the service is shared by later tests.
				service.MaxRestorePoints = 0;
			}
			// No set here has guest writer metadata, so a HyperV listing finds nothing.
			Assert.Empty(service.GetAvailableBackups(Path.GetFullPath("backups"), SnapshotTypes.HyperV, out notChecked));
		}

		/// <summary>A differencing disk whose header names its parent by the parent's path on the host.</summary>
		private static void MakeAvhd(string file, string parentHostPath)
		{
			byte[] disk = new byte[2048];
			// A differencing disk repeats its footer at start and end, each with cookie conectix
			// and disk type 4 at 0x3F.
			foreach (int footer in new[] { 0, 1536 })
			{
				System.Text.Encoding.ASCII.GetBytes("conectix").CopyTo(disk, footer);
				disk[footer + 0x3F] = 4;
			}
			// The dynamic header at 512 carries cookie cxsparse; the parent's name sits at header
			// offset 0x40 in big-endian UTF-16.
			System.Text.Encoding.ASCII.GetBytes("cxsparse").CopyTo(disk, 512);
			System.Text.Encoding.BigEndianUnicode.GetBytes(parentHostPath).CopyTo(disk, 512 + 0x40);
			File.WriteAllBytes(file, disk);
		}

		/// <summary>A guest configuration: its id, parent snapshot, creation time and the disk at controller0/drive0.</summary>
		private static void MakeConfiguration(string file, string id, string parent, string created, string disk)
		{
			File.WriteAllText(file, "<configuration><properties><global_id>" + id + "</global_id>" + (parent == null ? "" : "<parent>" + parent + "</parent>")
				+ "<creation_time>" + created + "</creation_time></properties><controller0><drive0><pathname>" + disk + "</pathname></drive0></controller0></configuration>");
		}

		[Fact]
		public void GuestDriveInAHostBackupMountsItsLatestState()
		{
			string set = MakeBackupSet("host", "Backup 2026-12-08 030405");
			// The guest files go into the backed-up volume's partition folder, so the host's
			// C:\VMs is VMs there.
			string vms = Path.Combine(set, VolumeId + ".vhd.p1", "VMs");
			Directory.CreateDirectory(Path.Combine(vms, "Snapshots"));
			MakeVhd(vms, "g1.vhd", 0x07);
			// Two snapshots: the first holds the base disk, the second its child; the guest runs on a grandchild.
			MakeAvhd(Path.Combine(vms, "g1_A.avhd"), @"C:\VMs\g1.vhd");
			MakeAvhd(Path.Combine(vms, "g1_B.avhd"), @"C:\VMs\g1_A.avhd");
			// Configurations chain like the disks: s1 on the base disk, s2 (parent s1) on g1_A,
			// and g1 (parent s2) running on g1_B.
			MakeConfiguration(Path.Combine(vms, "Snapshots", "s1.xml"), "s1", null, "2026-12-01T10:00:00Z", @"C:\VMs\g1.vhd");
			MakeConfiguration(Path.Combine(vms, "Snapshots", "s2.xml"), "s2", "s1", "2026-12-03T10:00:00Z", @"C:\VMs\g1_A.avhd");
			MakeConfiguration(Path.Combine(vms, "g1.xml"), "g1", "s2", "2026-12-05T10:00:00Z", @"C:\VMs\g1_B.avhd");
			// The writer lists g1's files under C:\VMs, which the set holds, and g2's disk under
			// D:\VMs, which it does not; the guest's name comes from the caption after Online\.
			File.WriteAllText(Path.Combine(set, "0001_Writer66841cd4-6ded-4f4b-8f17-fd23f8ddc3de.xml"),
				"<WRITER_METADATA><COMPONENT componentName=\"{5f3b1f7e-0000-4000-8000-000000000001}\" caption=\"Online\\g1\"><FILELIST path=\"C:\\VMs\" filespec=\"g1.vhd\"/>"
				+ "<FILELIST path=\"C:\\VMs\" filespec=\"g1_A.avhd\"/><FILELIST path=\"C:\\VMs\" filespec=\"g1_B.avhd\"/><FILELIST path=\"C:\\VMs\" filespec=\"g1.xml\"/>"
				+ "<FILELIST path=\"C:\\VMs\\Snapshots\" filespec=\"s1.xml\"/><FILELIST path=\"C:\\VMs\\Snapshots\" filespec=\"s2.xml\"/></COMPONENT>"
				+ "<COMPONENT componentName=\"{5f3b1f7e-0000-4000-8000-000000000002}\" caption=\"Online\\g2\"><FILELIST path=\"D:\\VMs\" filespec=\"g2.vhd\"/></COMPONENT></WRITER_METADATA>");

			int notChecked;
			IBackupInformation host = service.GetAvailableBackups(Path.GetFullPath("host"), SnapshotTypes.HyperV, out notChecked)[0];
			IBackupInformation guest = host.AvailableGuests[0];
			Assert.Equal("g1", guest.OriginalMachineName);
			IMountableDrive drive = guest.AvailableDrives[0];
			// The three chained disks make one drive.
			Assert.Single(guest.AvailableDrives);
			drive.MountedDriveLetter = new DriveLetter('G');
			service.Mount(drive);
			// The newest disk g1_B.avhd is mounted, yet hello.txt exists only in g1.vhd.p1:
			// contents are reached through the chain B, A, base, whose host paths are found inside
			// the backup.
			Assert.EndsWith("g1_B.avhd", drive.SourcePath);
			Assert.Equal("hello", File.ReadAllText("G:/hello.txt"));
			service.Unmount(drive);
			// No letter-named entry remains, so every letter used on the way to the guest disk was
			// released.
			Assert.Empty(Directory.GetFileSystemEntries(".", "?:"));
			// A set holding guests is left out of the NonHyperV listing.
			Assert.Empty(service.GetAvailableBackups(Path.GetFullPath("host"), SnapshotTypes.NonHyperV, out notChecked));

			// A guest backup crosses to the service serialized.
			BinaryFormatter formatter = new BinaryFormatter();
			// Must not throw: the guest and all it references serialize.
			formatter.Serialize(new MemoryStream(), guest);

			// The second guest's disk lies on D:, which the host backup does not hold.
			IMountableDrive lost = host.AvailableGuests[1].AvailableDrives[0];
			lost.MountedDriveLetter = new DriveLetter('L');
			// g2's disk lies on D:, so the mount fails with FileNotFoundException, and Unmount on
			// the failed drive still completes.
			Assert.Throws<FileNotFoundException>(() => service.Mount(lost));
			service.Unmount(lost);
		}

		private static SnapshotBackupInformation Snapshot(string id, string parent, int hour, GuestSnapshotDriveInfo drive)
		{
			SnapshotBackupInformation snapshot = new SnapshotBackupInformation();
			snapshot.MachineGUID = id;
			snapshot.ParentID = parent;
			// The hour orders the snapshots: s1 at 1, s2 at 2, s3 at 3.
			snapshot.TimeStampTicks = new DateTime(2026, 12, 1, hour, 0, 0).Ticks;
			snapshot.Add(drive);
			return snapshot;
		}

		[Fact]
		public void SnapshotTreeRebuiltAfterAnAdditionLinksEachChildOnce()
		{
			DriveDeviceInfo device = new DriveDeviceInfo("controller0", 0);
			GuestSnapshotDriveInfo baseDisk = new GuestSnapshotDriveInfo(@"C:\VMs\g1.vhd", device);
			GuestSnapshotInformation information = new GuestSnapshotInformation();
			information.AddSnapshot(Snapshot("s1", null, 1, baseDisk));
			information.AddSnapshot(Snapshot("s2", "s1", 2, new GuestSnapshotDriveInfo(@"C:\VMs\g1_A.avhd", device)));
			// With s2 the only child of s1, the base disk's latest state is g1_A.
			Assert.Equal(@"C:\VMs\g1_A.avhd", information.GetLatestForDrive(@"C:\VMs\g1.vhd").LogicalPath);

			// s3 also branches from s1 and is later, so the latest becomes g1_B, and the rebuilt
			// base disk lists A and B once each.
			information.AddSnapshot(Snapshot("s3", "s1", 3, new GuestSnapshotDriveInfo(@"C:\VMs\g1_B.avhd", device)));
			Assert.Equal(@"C:\VMs\g1_B.avhd", information.GetLatestForDrive(@"C:\VMs\g1.vhd").LogicalPath);
			Assert.Equal(2, baseDisk.SnapshotChildren.Length);
			new BinaryFormatter().Serialize(new MemoryStream(), information);
		}

		/// <summary>A VSS snapshot of C: made in the stand-in's state folder, holding a backup.</summary>
		private Guid MakeSnapshot(int attributes)
		{
			Guid id = Guid.NewGuid();
			// Written where the VSS stub keeps snapshots; with no number file, the device number
			// is given on first use of the device name.
			string folder = Path.Combine(root, "stubs", "vss", "snapshots", id.ToString());
			// WindowsImageBackup\PC1 under root is what makes the snapshot count as holding a
			// backup.
			Directory.CreateDirectory(Path.Combine(folder, "root", "WindowsImageBackup", "PC1"));
			File.WriteAllText(Path.Combine(folder, "volume"), "C:\\");
			File.WriteAllText(Path.Combine(folder, "created"), "2026-12-08T03:04:05Z");
			File.WriteAllText(Path.Combine(folder, "machine"), "PC1");
			// Read back as VssVolumeSnapshotAttributes: 4 is ClientAccessible, 0 none.
			File.WriteAllText(Path.Combine(folder, "attributes"), attributes.ToString());
			return id;
		}

		/// <summary>Finds the drive among those with backups, mounts the first one's drive at T: and returns what set.txt there says.</summary>
		private string MountFirstBackupOn(char letter)
		{
			// The letter must be among the drives with backups before its backups are listed.
			Assert.Contains(new DriveLetter(letter), service.GetLocalDrivesWithSnapshots(true));
			int notChecked;
			IMountableDrive drive = service.GetAvailableBackups(new DriveLetter(letter), SnapshotTypes.All, out notChecked)[0].AvailableDrives[0];
			drive.MountedDriveLetter = new DriveLetter('T');
			service.Mount(drive);
			string set = File.ReadAllText("T:/set.txt");
			service.Unmount(drive);
			return set;
		}

		[Fact]
		public void BackupsOnADriveLetterMount()
		{
			// H: is a folder in the working directory, so the set lands on drive H.
			MakeBackupSet("H:", "Backup 2026-12-08 030405");
			Assert.Equal("Backup 2026-12-08 030405", MountFirstBackupOn('H'));

			// A service restored from its serialized form lists them too.
			BinaryFormatter formatter = new BinaryFormatter();
			MemoryStream stream = new MemoryStream();
			formatter.Serialize(stream, MountToolConfiguration.CreateMountToolUIService());
			stream.Position = 0;
			int notChecked;
			// A service made by the configuration survives a BinaryFormatter round trip and still
			// lists the one set on H.
			Assert.Single(((IMountToolUIService)formatter.Deserialize(stream)).GetAvailableBackups(new DriveLetter('H'), SnapshotTypes.All, out notChecked));
		}

		[Fact]
		public void RestorePointOfADriveMountsFromItsSnapshot()
		{
			Guid id = MakeSnapshot(0);
			// The set lies only inside the snapshot's root, so C's backup is found through the
			// snapshot.
			MakeBackupSet(Path.Combine(root, "stubs", "vss", "snapshots", id.ToString(), "root"), "Backup 2026-12-08 030405");
			Assert.Equal("Backup 2026-12-08 030405", MountFirstBackupOn('C'));
		}

		[Fact]
		public void SnapshotExposesAndUnexposes()
		{
			Guid id = MakeSnapshot(0);
			// C is the only letter listed, taken from the snapshot's volume file C:\.
			Assert.Equal(new List<DriveLetter> { new DriveLetter('C') }, service.GetLocalDrivesWithSnapshots(false));
			IVSSBackupLocationProperties point = (IVSSBackupLocationProperties)new VSSSnapshotInformation().GetRestorePoints(new DriveLetter('C'))[0];
			Assert.Equal(id, point.VssSnapshotGuid);

			ISnapshotMountable snapshot = MountToolConfiguration.CreateSnapshotMountable(Guid.NewGuid(), point);
			snapshot.Mount();
			Assert.True(snapshot.IsMounted);
			string exposed = snapshot.ExposedPath;
			// Mount exposes the snapshot at a folder linked to its root, so WindowsImageBackup\PC1
			// shows there.
			Assert.True(Directory.Exists(Path.Combine(exposed, "WindowsImageBackup", "PC1")));
			snapshot.Unmount();
			Assert.False(snapshot.IsMounted);
			// After Unmount no folder is left at the exposed path.
			Assert.False(Directory.Exists(exposed));
		}

		private class ShadowCopy : IVSSBackupLocationProperties
		{
			public Guid VssSnapshotGuid { get; set; }
			public string DeviceSnapshotPath { get { return @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy12"; } }
			public DriveLetter CurrentSourceDrive { get { return new DriveLetter('C'); } }
			public DateTime RestorePoint { get { return new DateTime(2026, 12, 8); } }
			public bool IsVSSBackup { get { return true; } }
			public string OriginatingMachine { get { return "PC1"; } }
			public string BackupPath { get { return DeviceSnapshotPath; } }
			public string FullDataPath { get { return DeviceSnapshotPath; } }
		}

		[Fact]
		public void PathsTranslateThroughAnExposedSnapshot()
		{
			ISnapshotMountable snapshot = MountToolConfiguration.CreateSnapshotMountable(Guid.NewGuid(), new ShadowCopy { VssSnapshotGuid = MakeSnapshot(0) });
			// Before Mount there is no exposure, so the path comes back unchanged.
			Assert.Equal(@"C:\x.vhd", snapshot.TranslatePath(@"C:\x.vhd"));
			snapshot.Mount();
			string exposed = snapshot.ExposedPath.TrimEnd('\\');
			// Mounted, the device prefix is replaced by the exposed folder, and a drive-letter
			// path keeps only what follows its root, so D:\data\y.vhd becomes exposed\data\y.vhd.
			Assert.Equal(exposed + @"\WindowsImageBackup\x.vhd", snapshot.TranslatePath(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy12\WindowsImageBackup\x.vhd"));
			Assert.Equal(exposed + @"\data\y.vhd", snapshot.TranslatePath(@"D:\data\y.vhd"));
			Assert.Equal("WindowsImageBackup", snapshot.GetRelativePathFromSnapshotRoot(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy12\WindowsImageBackup"));
			Assert.Equal(exposed + @"\", snapshot.TranslatePath(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy12"));
			// Only whole names match: Copy123 is not Copy12 followed by 3, and Copy1 is shorter,
			// so both pass through unchanged.
			Assert.Equal(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy123\x.vhd", snapshot.TranslatePath(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy123\x.vhd"));
			Assert.Equal(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1", snapshot.TranslatePath(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy1"));
			snapshot.Unmount();

			ISnapshotMountable accessible = MountToolConfiguration.CreateSnapshotMountable(Guid.NewGuid(), new ShadowCopy { VssSnapshotGuid = MakeSnapshot(4) });
			accessible.Mount();
			// Attribute 4 is ClientAccessible; such a snapshot is exposed under the C$ share's
			// @GMT- name built from RestorePoint, midnight giving 00.00.00.
			Assert.Equal(@"\\localhost\C$\@GMT-2026.12.08-00.00.00\", accessible.ExposedPath);
			accessible.Unmount();
		}

		[Fact]
		public void ExploreAndNetworkDrivesGoThroughTheTools()
		{
			string tools = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/tools"));
			// Copied into the working directory, where Browse starts it.
			File.Copy(Path.Combine(tools, "explorer.exe"), "explorer.exe");
			Directory.CreateDirectory("M:");
			new ExploreMounted().Browse("M:");
			string record = Path.Combine(root, "stubs", "explorer.txt");
			// explorer.exe runs in its own process, so the test polls for its record up to 50
			// times 100 ms, five seconds.
			for (int i = 0; i < 50 && !File.Exists(record); i++)
				System.Threading.Thread.Sleep(100);
			Assert.Equal("M:", File.ReadAllText(record).Trim());

			Directory.CreateDirectory(Path.Combine(root, "stubs"));
			File.WriteAllText(Path.Combine(root, "stubs", "netuse.txt"), "Z:\t\\\\srv\\share\nY:\t\\\\nas\\data\n");
			string path = Environment.GetEnvironmentVariable("PATH");
			Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + path);
			try
			{
				// With stubs/tools first on PATH, GetNetworkDrives reports the letters of
				// netuse.txt in file order, Z then Y.
				Assert.Equal(new List<DriveLetter> { new DriveLetter('Z'), new DriveLetter('Y') }, DiskIO.GetNetworkDrives());
			}
			finally
			{
				// PATH is process-wide, so it is restored even when the assertion fails.
				Environment.SetEnvironmentVariable("PATH", path);
			}
		}

		[Fact]
		public void MountsSingleVhdAtFreeLetterWithItsLabel()
		{
			IMountableDrive drive = service.GetMountableForSingleVHD(MakeVhd(root, "disk.vhd", 0x07));
			// Index 0 is the first free letter that is not reserved.
			drive.MountedDriveLetter = service.GetUnreservedAvailableDriveLetters()[0];
			service.Mount(drive);
			Assert.Equal("hello", File.ReadAllText(drive.MountedDriveLetter.Path + "hello.txt"));
			// The label is the VHD's file name without extension.
			Assert.Equal("disk", Volume.GetVolumeLabel(drive.MountedDriveLetter.Path));
			Assert.Contains(drive, service.CurrentMountList);

			service.Unmount(drive);
			Assert.False(Directory.Exists(drive.MountedDriveLetter.Path));
			Assert.DoesNotContain(drive, service.CurrentMountList);
		}

		[Fact]
		public void TasksExposingOneVhdShareItsMount()
		{
			string vhd = MakeVhd(root, "shared.vhd", 0x07);
			IVHDMountable first = MountToolConfiguration.CreateVHDMountable(Guid.NewGuid());
			IVHDMountable second = MountToolConfiguration.CreateVHDMountable(Guid.NewGuid());
			first.SourcePath = vhd;
			second.SourcePath = vhd;
			first.Mount();
			second.Mount();
			// Both tasks get the same volume object: the VHD is attached once and shared.
			Assert.Same(first.MountableVolumes[0], second.MountableVolumes[0]);
			first.MountableVolumes[0].Mount();
			string letter = first.MountableVolumes[0].ExposedPath;
			Assert.True(File.Exists(letter + "hello.txt"));

			first.Unmount();
			// The first Unmount leaves the shared mount while the second task holds it; the last
			// Unmount releases it and its letter.
			Assert.True(second.IsMounted);
			second.Unmount();
			Assert.False(second.IsMounted);
			Assert.False(second.MountableVolumes[0].IsMounted);
			Assert.False(Directory.Exists(letter));
		}

		[Fact]
		public void AnExposureLeftByAnEndedProgramIsReleasedAtTheNextStart()
		{
			IVHDMountable left = MountToolConfiguration.CreateVHDMountable(Guid.NewGuid());
			left.SourcePath = MakeVhd(root, "left.vhd", 0x07);
			left.Mount();
			// K: is set before the volume's Mount so it is exposed there; the task is then left
			// mounted.
			left.MountableVolumes[0].ExposedPath = "K:";
			left.MountableVolumes[0].Mount();

			// A second program over the same data starts the service, which lets go of the orphan.
			System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../examples/MountToolExample/bin/Debug/net48/MountToolExample.exe") + "\" \"" + MakeVhd(root, "other.vhd", 0x07) + "\"");
			// Started with this process's working directory and environment, so the example shares
			// root's data and stub state; it mounts other.vhd and prints hello.txt.
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			using (System.Diagnostics.Process next = System.Diagnostics.Process.Start(start))
			{
				string output = next.StandardOutput.ReadToEnd();
				next.WaitForExit();
				Assert.Equal(0, next.ExitCode);
				Assert.Contains("hello.txt", output);
			}
			Assert.False(Directory.Exists("K:"));
			// Unmount still runs on the task whose exposure was released.
			left.Unmount();
		}

		[Fact]
		public void SecondServiceFindsTheMountsAndUnmountsThem()
		{
			IMountableDrive drive = service.GetMountableForSingleVHD(MakeVhd(root, "kept.vhd", 0x07));
			drive.MountedDriveLetter = new DriveLetter('Q');
			service.Mount(drive);

			IMountToolUIService second = MountToolConfiguration.CreateMountToolUIService();
			// The second service reloads the mount list, so the drive is found by TaskId, mounted
			// at Q.
			IMountableDrive found = second.CurrentMountList.Find(d => d.TaskId == drive.TaskId);
			Assert.True(found.IsMounted);
			Assert.Equal(new DriveLetter('Q'), found.MountedDriveLetter);

			// A task that joins the reloaded exposure of the drive's VHD sees its partition.
			IVHDMountable joining = MountToolConfiguration.CreateVHDMountable(Guid.NewGuid());
			joining.SourcePath = Path.Combine(root, "kept.vhd");
			ExposeMountableEventArgs join = new ExposeMountableEventArgs(Guid.NewGuid(), joining);
			// The request sets join.Mountable to the reloaded exposure, whose partition is already
			// mounted; unexposing uses the same TaskId.
			second.RequestExposeMountable(join);
			Assert.True(((IVHDMountable)join.Mountable).MountableVolumes[0].IsMounted);
			second.RequestUnexposeMountable(new UnexposeMountableEventArgs(join.TaskId, join.Mountable));

			second.Unmount(found);
			Assert.False(Directory.Exists("Q:"));
		}

		[Fact]
		public void UnrecognisedPartitionsAndTakenLettersFail()
		{
			IMountableDrive linux = service.GetMountableForSingleVHD(MakeVhd(root, "linux.vhd", 0x83));
			linux.MountedDriveLetter = new DriveLetter('R');
			// A partition of type 0x83 is not mounted, so the VHD counts as having no formatted
			// volume.
			Assert.Equal("The selected vhd doesn't contain any formatted volumes", Assert.Throws<InvalidVHDException>(() => service.Mount(linux)).Message);

			// A letter that another mount holds is refused, and that mount keeps its letter.
			IMountableDrive holder = service.GetMountableForSingleVHD(MakeVhd(root, "holder.vhd", 0x07));
			// A marker that shows later whether S: still points at holder's partition.
			File.WriteAllText(Path.Combine(root, "holder.vhd.p1", "holder.txt"), "");
			holder.MountedDriveLetter = new DriveLetter('S');
			service.Mount(holder);
			IMountableDrive drive = service.GetMountableForSingleVHD(MakeVhd(root, "taken.vhd", 0x07));
			drive.MountedDriveLetter = new DriveLetter('S');
			// S: is held, so the mount fails with code -4 and S: still shows holder.txt.
			Assert.StartsWith("Exception -4 for: Mounting", Assert.Throws<InvalidVHDException>(() => service.Mount(drive)).Message);
			Assert.True(File.Exists("S:/holder.txt"));
			service.Unmount(holder);

			// A VHD that the snapshot does not hold fails to mount and leaves the snapshot released
			// (through a service of its own, as the failed drive stays on the list of the one that mounts it).
			Guid snapshot = MakeSnapshot(0);
			// A path inside the snapshot that its root does not hold.
			IMountableDrive missing = service.GetMountableForSingleVHD(snapshot, @"C:\WindowsImageBackup\PC1\missing.vhd");
			missing.MountedDriveLetter = new DriveLetter('P');
			// Mounted by a throwaway service; the failure must still unexpose the snapshot, as the
			// absent exposed record shows, and a new service must not list the task.
			Assert.Throws<InvalidVHDException>(() => MountToolConfiguration.CreateMountToolUIService().Mount(missing));
			Assert.False(File.Exists(Path.Combine(root, "stubs", "vss", "snapshots", snapshot.ToString(), "exposed")));
			Assert.DoesNotContain(MountToolConfiguration.CreateMountToolUIService().CurrentMountList, d => d.TaskId == missing.TaskId);
		}

		[Fact]
		public void FreeAndReservedDriveLetters()
		{
			Directory.CreateDirectory("D:");
			service.SetReservedDriveLetters(new DriveLetter('e'));
			Assert.Equal('E', service.GetAvailableDriveLetters()[0].Letter);
			Assert.Equal('F', service.GetUnreservedAvailableDriveLetters()[0].Letter);
			// D is taken and e reserves E, leaving F to Z, 21 letters; reserved E still heads
			// GetAvailableDriveLetters.
			Assert.Equal(21, service.GetUnreservedAvailableDriveLetters().Count);
			service.ClearReservedDriveLetters();
			Assert.Equal('E', service.GetUnreservedAvailableDriveLetters()[0].Letter);
		}

		/// <summary>A mountable that records its unmounts, for the rules that rest on IMountable alone.</summary>
		private class Recorded : IMountable
		{
			public List<string> Log;
			public bool IsMounted { get; set; }
			public string SourcePath { get; set; }
			public string ExposedPath { get; set; }
			public void Mount() { IsMounted = true; }
			/// <summary>
			/// Appends the source path, so the log shows the order UnmountList reached each
			/// mountable.
			/// </summary>
			public void Unmount() { IsMounted = false; Log.Add(SourcePath); }
			public void EnsureStatusReflectsReality() { }
		}

		[Fact]
		public void UnmountListTakesNestedMountsFirst()
		{
			List<string> log = new List<string>();
			Recorded outer = new Recorded { Log = log, IsMounted = true, SourcePath = @"C:\b\x.vhd", ExposedPath = @"C:\M\" };
			Recorded inner = new Recorded { Log = log, IsMounted = true, SourcePath = @"C:\M\y.vhd", ExposedPath = @"C:\N" };
			// inner's source C:\M\y.vhd lies inside outer's exposure C:\M\, so inner is unmounted
			// first though listed second.
			MountablesService.UnmountList(new List<IMountable> { outer, inner });
			Assert.Equal(new[] { @"C:\M\y.vhd", @"C:\b\x.vhd" }, log);
		}

		[Fact]
		public void ExposureKeepsEveryClientStillPresent()
		{
			Guid a = Guid.NewGuid(), b = Guid.NewGuid();
			Recorded mountable = new Recorded { Log = new List<string>(), IsMounted = true, SourcePath = "x.vhd", ExposedPath = "M:" };
			ExposedMountable exposed = new ExposedMountable(mountable, a);
			exposed.RequestExposeMountable(new ExposeMountableEventArgs(b, mountable));
			// CheckClients keeps only clients still present: a and b give 2, b alone drops a, and
			// an empty list drops all.
			exposed.CheckClients(new List<Guid> { a, b });
			Assert.Equal(2, exposed.ClientCount);
			exposed.CheckClients(new List<Guid> { b });
			Assert.Equal(1, exposed.ClientCount);
			// Unexposing a, already dropped, leaves the count at 1.
			exposed.RequestUnexposeMountable(new UnexposeMountableEventArgs(a, mountable));
			Assert.Equal(1, exposed.ClientCount);
			exposed.CheckClients(new List<Guid>());
			Assert.Equal(0, exposed.ClientCount);
		}

		private class StatusProbe : BaseMountable
		{
			/// <summary>
			/// Exposes the protected GetMountStatus; the abstract members are stubbed.
			/// </summary>
			public MountStatusIs Status(string path, bool shouldHaveVhd) { return GetMountStatus(path, shouldHaveVhd); }
			public override bool DoesStatusReflectReality() { return true; }
			public override void Unmount() { }
		}

		[Fact]
		public void MountStatusFollowsWhatThePathHolds()
		{
			StatusProbe probe = new StatusProbe();
			Assert.Equal(MountStatusIs.NotMounted, probe.Status("none", true));
			Directory.CreateDirectory("empty");
			Assert.Equal(MountStatusIs.PathExists, probe.Status("empty", true));
			File.WriteAllText("empty/file", "");
			Assert.Equal(MountStatusIs.PathHasContents, probe.Status("empty", true));
			// With shouldHaveVhd false any contents count as Mounted; with true only once
			// WindowsImageBackup\PC1 exists, else PathHasContents.
			Assert.Equal(MountStatusIs.Mounted, probe.Status("empty", false));
			Directory.CreateDirectory("empty/WindowsImageBackup/PC1");
			Assert.Equal(MountStatusIs.Mounted, probe.Status("empty", true));
		}
	}
}
