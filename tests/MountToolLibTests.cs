using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using MountToolLib;
using MountToolLib.Providers.Mountable;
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
		private string previousDirectory = Environment.CurrentDirectory;
		private IMountToolUIService service;

		public MountToolLibTests()
		{
			Directory.CreateDirectory(root);
			Environment.SetEnvironmentVariable("WELMEVIO_DATA", Path.Combine(root, "data"));
			Environment.SetEnvironmentVariable("WELMEVIO_STUBS", Path.Combine(root, "stubs"));
			Environment.CurrentDirectory = root;
			service = MountToolUIService.Instance;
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
			byte[] disk = new byte[1024 * 1024 + 512];
			disk[446 + 4] = partitionType;
			BitConverter.GetBytes(2048u).CopyTo(disk, 446 + 8);
			BitConverter.GetBytes(1u).CopyTo(disk, 446 + 12);
			disk[510] = 0x55;
			disk[511] = 0xAA;
			int footer = disk.Length - 512;
			System.Text.Encoding.ASCII.GetBytes("conectix").CopyTo(disk, footer);
			disk[footer + 0x3F] = 2;
			File.WriteAllBytes(vhd, disk);
			Directory.CreateDirectory(vhd + ".p1");
			File.WriteAllText(Path.Combine(vhd + ".p1", "hello.txt"), "hello");
			return vhd;
		}

		[Fact]
		public void MountsSingleVhdAtFreeLetterWithItsLabel()
		{
			IMountableDrive drive = service.GetMountableForSingleVHD(MakeVhd(root, "disk.vhd", 0x07));
			drive.MountedDriveLetter = service.GetUnreservedAvailableDriveLetters()[0];
			service.Mount(drive);
			Assert.Equal("hello", File.ReadAllText(drive.MountedDriveLetter.Path + "hello.txt"));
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
			Assert.Same(first.MountableVolumes[0], second.MountableVolumes[0]);
			first.MountableVolumes[0].Mount();
			Assert.True(File.Exists(first.MountableVolumes[0].ExposedPath + "hello.txt"));

			first.Unmount();
			Assert.True(second.IsMounted);
			second.Unmount();
			Assert.False(second.IsMounted);
			second.MountableVolumes[0].Unmount();
		}

		[Fact]
		public void SecondServiceFindsTheMountsAndUnmountsThem()
		{
			IMountableDrive drive = service.GetMountableForSingleVHD(MakeVhd(root, "kept.vhd", 0x07));
			drive.MountedDriveLetter = new DriveLetter('Q');
			service.Mount(drive);

			IMountToolUIService second = MountToolConfiguration.CreateMountToolUIService();
			IMountableDrive found = second.CurrentMountList.Find(d => d.TaskId == drive.TaskId);
			Assert.True(found.IsMounted);
			Assert.Equal(new DriveLetter('Q'), found.MountedDriveLetter);
			second.Unmount(found);
			Assert.False(Directory.Exists("Q:"));
		}

		[Fact]
		public void UnrecognisedPartitionsAndTakenLettersFail()
		{
			IMountableDrive linux = service.GetMountableForSingleVHD(MakeVhd(root, "linux.vhd", 0x83));
			linux.MountedDriveLetter = new DriveLetter('R');
			Assert.Equal("The selected vhd doesn't contain any formatted volumes", Assert.Throws<InvalidVHDException>(() => service.Mount(linux)).Message);

			Directory.CreateDirectory("S:");
			IMountableDrive drive = service.GetMountableForSingleVHD(MakeVhd(root, "taken.vhd", 0x07));
			drive.MountedDriveLetter = new DriveLetter('S');
			Assert.StartsWith("Exception -4 for: Mounting", Assert.Throws<InvalidVHDException>(() => service.Mount(drive)).Message);
			Assert.False(File.Exists("S:/hello.txt"));
		}

		[Fact]
		public void FreeAndReservedDriveLetters()
		{
			Directory.CreateDirectory("D:");
			service.SetReservedDriveLetters(new DriveLetter('e'));
			Assert.Equal('E', service.GetAvailableDriveLetters()[0].Letter);
			Assert.Equal('F', service.GetUnreservedAvailableDriveLetters()[0].Letter);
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
			public void Unmount() { IsMounted = false; Log.Add(SourcePath); }
			public void EnsureStatusReflectsReality() { }
		}

		[Fact]
		public void UnmountListTakesNestedMountsFirst()
		{
			List<string> log = new List<string>();
			Recorded outer = new Recorded { Log = log, IsMounted = true, SourcePath = @"C:\b\x.vhd", ExposedPath = @"C:\M\" };
			Recorded inner = new Recorded { Log = log, IsMounted = true, SourcePath = @"C:\M\y.vhd", ExposedPath = @"C:\N" };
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
			exposed.CheckClients(new List<Guid> { a, b });
			Assert.Equal(2, exposed.ClientCount);
			exposed.CheckClients(new List<Guid> { b });
			Assert.Equal(1, exposed.ClientCount);
			exposed.RequestUnexposeMountable(new UnexposeMountableEventArgs(a, mountable));
			Assert.Equal(1, exposed.ClientCount);
			exposed.CheckClients(new List<Guid>());
			Assert.Equal(0, exposed.ClientCount);
		}

		private class StatusProbe : BaseMountable
		{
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
			Assert.Equal(MountStatusIs.Mounted, probe.Status("empty", false));
			Directory.CreateDirectory("empty/WindowsImageBackup/PC1");
			Assert.Equal(MountStatusIs.Mounted, probe.Status("empty", true));
		}
	}
}
