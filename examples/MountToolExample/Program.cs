using System;
using System.Collections.Generic;
using System.IO;
using MountToolLib;
using WelmeVio.IO;

namespace MountToolExample
{
	/// <summary>Mounts a VHD file at the first free drive letter, lists what the letter shows, and unmounts it.</summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.WriteLine("Usage: MountToolExample <file.vhd>");
				return 1;
			}
			IMountToolUIService service = MountToolUIService.Instance;
			IMountableDrive drive = service.GetMountableForSingleVHD(Path.GetFullPath(args[0]));
			List<DriveLetter> free = service.GetUnreservedAvailableDriveLetters();
			drive.MountedDriveLetter = free[0];

			service.Mount(drive);
			Console.WriteLine("Mounted {0} at {1}", args[0], drive.MountedDriveLetter);
			foreach (string entry in Directory.GetFileSystemEntries(drive.MountedDriveLetter.Path))
				Console.WriteLine("  {0}", entry);

			service.Unmount(drive);
			Console.WriteLine("Unmounted {0}: {1}", drive.MountedDriveLetter, Directory.Exists(drive.MountedDriveLetter.Path) ? "still there" : "gone");
			return 0;
		}
	}
}
