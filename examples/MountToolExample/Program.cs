using System;
using System.Collections.Generic;
using System.IO;
using MountToolLib;
using WelmeVio.IO;

namespace MountToolExample
{
	/// <summary>
	/// Given a VHD file, mounts it at the first free drive letter, lists what the letter shows, and
	/// unmounts it. Given a backup folder, lists its backups and does the same with the first drive
	/// of the latest.
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.WriteLine("Usage: MountToolExample <file.vhd | backup folder>");
				return 1;
			}
			IMountToolUIService service = MountToolUIService.Instance;
			IMountableDrive drive;
			if (Directory.Exists(args[0]))
			{
				int notChecked;
				List<IBackupInformation> backups = service.GetAvailableBackups(Path.GetFullPath(args[0]), SnapshotTypes.All, out notChecked);
				IBackupInformation latest = null;
				foreach (IBackupInformation backup in backups)
				{
					Console.WriteLine("{0} {1:yyyy-MM-dd HH:mm}: {2} drive(s), {3} guest(s)", backup.OriginalMachineName, backup.DateTime, backup.AvailableDrives.Length, backup.AvailableGuests.Length);
					if (latest == null || backup.DateTime > latest.DateTime)
						latest = backup;
				}
				if (latest == null)
					return 0;
				drive = latest.AvailableDrives[0];
			}
			else
				drive = service.GetMountableForSingleVHD(Path.GetFullPath(args[0]));
			drive.MountedDriveLetter = service.GetUnreservedAvailableDriveLetters()[0];

			service.Mount(drive);
			Console.WriteLine("Mounted {0} at {1}", drive.OriginalSourceString, drive.MountedDriveLetter);
			foreach (string entry in Directory.GetFileSystemEntries(drive.MountedDriveLetter.Path))
				Console.WriteLine("  {0}", entry);

			service.Unmount(drive);
			Console.WriteLine("Unmounted {0}: {1}", drive.MountedDriveLetter, Directory.Exists(drive.MountedDriveLetter.Path) ? "still there" : "gone");
			return 0;
		}
	}
}
