// Stand-in for the Windows volume and mount-point APIs (kernel32, setupapi, WMI Win32_DiskDrive /
// Win32_DiskPartition), the volume label call and the elevated service that assigns mount points
// for a split-token session, none of which exist off Windows. Here a drive letter "X:" is an entry
// named "X:" in the working directory, and mounting a volume at a path makes that path a symbolic
// link to the volume's folder. Volume labels are kept in $WELMEVIO_STUBS/labels.txt. The WMI and
// device-event members serve only the Hyper-V imaging path, which is not available here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using WelmeVio.Stubs;

namespace WelmeVio.IO
{
	public enum DeviceChangedEventType
	{
		DeviceNodesChanged
	}

	public class DeviceChangedEventArgs : EventArgs
	{
		private bool stopLooking;

		public bool StopLooking
		{
			get { return stopLooking; }
			set { stopLooking = value; }
		}
	}

	public static class Volume
	{
		public enum DriveLetterTypes
		{
			Primary
		}

		[DllImport("libc", SetLastError = true)]
		private static extern int symlink(string target, string linkPath);

		[DllImport("libc", SetLastError = true)]
		private static extern int readlink(string path, byte[] buffer, IntPtr size);

		private static PlatformNotSupportedException NoWmi()
		{
			return new PlatformNotSupportedException("Windows disk management (WMI) is not available here.");
		}

		private static string Trimmed(string path)
		{
			return path.TrimEnd('\\', '/');
		}

		/// <summary>The folder that the link at <c>path</c> points to, or null when it is no link.</summary>
		internal static string LinkTarget(string path)
		{
			byte[] buffer = new byte[4096];
			int length = readlink(Trimmed(path), buffer, (IntPtr)buffer.Length);
			return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
		}

		/// <summary>The letters D to Z with nothing at "X:".</summary>
		public static IEnumerable<string> GetFreeDriveLetters(DriveLetterTypes type)
		{
			List<string> free = new List<string>();
			for (char letter = 'D'; letter <= 'Z'; letter++)
			{
				string drive = letter + ":";
				if (!File.Exists(drive) && !Directory.Exists(drive) && LinkTarget(drive) == null)
					free.Add(drive);
			}
			return free;
		}

		public static string GetFreeDriveLetter()
		{
			foreach (string drive in GetFreeDriveLetters(DriveLetterTypes.Primary))
				return drive;
			return "";
		}

		/// <summary>The volume mounted at the folder: the link's target, "" for a plain folder.</summary>
		public static string GetVolumeNameFromMountPoint(string mountPoint)
		{
			return LinkTarget(mountPoint) ?? "";
		}

		/// <summary>The device behind a drive letter: the link's target, "" when none.</summary>
		public static string QueryDosDevice(string drive)
		{
			return LinkTarget(drive) ?? "";
		}

		/// <summary>Mounts the volume (its folder) at the path; 0 on success, else the error number.</summary>
		public static int Assign(string volumeId, string path)
		{
			return symlink(Trimmed(volumeId), Trimmed(path)) == 0 ? 0 : Marshal.GetLastWin32Error();
		}

		/// <summary>Removes the mount at the path; 0 on success, else 2 (not found).</summary>
		public static int Unassign(string path)
		{
			if (LinkTarget(path) == null)
				return 2;
			File.Delete(Trimmed(path));
			return 0;
		}

		/// <summary>The links in the working directory to the volume's folder.</summary>
		public static string[] GetVolumeMountPoints(string volumeId)
		{
			List<string> mountPoints = new List<string>();
			foreach (string entry in Directory.GetFileSystemEntries("."))
			{
				if (LinkTarget(entry) == Trimmed(volumeId))
					mountPoints.Add(Path.GetFileName(entry) + Path.DirectorySeparatorChar);
			}
			return mountPoints.ToArray();
		}

		public static string GetVolumeLabel(string path)
		{
			string drive = Trimmed(path);
			foreach (string[] row in Labels())
			{
				if (row[0] == drive)
					return row[1];
			}
			return "";
		}

		internal static List<string[]> Labels()
		{
			List<string[]> labels = new List<string[]>();
			string file = System.IO.Path.Combine(StandInState.Folder, "labels.txt");
			if (File.Exists(file))
			{
				foreach (string line in File.ReadAllLines(file))
				{
					string[] row = line.Split('\t');
					if (row.Length == 2)
						labels.Add(row);
				}
			}
			return labels;
		}

		public static uint GetVolumeSerialNumber(string volume) { throw NoWmi(); }
		public static string GetPhysicalDrive(string volume) { throw NoWmi(); }
		public static IEnumerable<string> GetVolumes() { throw NoWmi(); }
		public static List<string> GetNewVolumes(List<string> before) { throw NoWmi(); }
		public static List<string> GetDiskDrivesWMI() { throw NoWmi(); }
		public static List<string> GetNewDiskDrivesWMI(List<string> before) { throw NoWmi(); }

		public static List<DiskPartition> GetPartitionsForDiskDriveWMI(string diskDrive, out int formatted, out int unformatted)
		{
			throw NoWmi();
		}

		public static bool GetDeviceNumbers(string volume, out int driveIndex, out int driveNumber, out int partitionIndex)
		{
			throw NoWmi();
		}

		public static bool WaitForDeviceChangedEvent(DeviceChangedEventType type, TimeSpan timeout, EventHandler<DeviceChangedEventArgs> handler)
		{
			throw NoWmi();
		}
	}

	public static class Drive
	{
		/// <summary>Names the volume at the drive letter.</summary>
		public static void SetDriveLabel(char letter, string label)
		{
			string drive = char.ToUpperInvariant(letter) + ":";
			List<string> lines = new List<string>();
			foreach (string[] row in Volume.Labels())
			{
				if (row[0] != drive)
					lines.Add(row[0] + "\t" + row[1]);
			}
			lines.Add(drive + "\t" + label);
			Directory.CreateDirectory(StandInState.Folder);
			File.WriteAllLines(System.IO.Path.Combine(StandInState.Folder, "labels.txt"), lines.ToArray());
		}
	}
}

namespace WelmeVio.IO.Remoting
{
	/// <summary>The elevated service's mount-point calls; here they are made in this process.</summary>
	public class VolumeRemotingProxy
	{
		private static readonly VolumeRemotingProxy instance = new VolumeRemotingProxy();

		public static VolumeRemotingProxy GetInstance()
		{
			return instance;
		}

		public int Assign(string volumeId, string path)
		{
			return WelmeVio.IO.Volume.Assign(volumeId, path);
		}

		public int Unassign(string path)
		{
			return WelmeVio.IO.Volume.Unassign(path);
		}

		public bool CheckIsAlive()
		{
			return true;
		}
	}
}

namespace WelmeVio.HelperApplications
{
	public static class StartProcess
	{
		/// <summary>Whether this session runs with a split (UAC-filtered) token; there is none here.</summary>
		public static bool IsElevatedSplitSession
		{
			get { return false; }
		}
	}
}
