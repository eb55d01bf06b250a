/*
 * Value types that describe storage. DriveLetter and DriveDeviceInfo override Equals, GetHashCode,
 * == and != so that equal contents count as equal. DiskPartition and DiskVolume only carry the
 * disk, partition and volume identifiers they are built with. All four are serializable.
 */
using System;

namespace WelmeVio.IO
{
	/// <summary>
	/// A drive letter, compared by value. Its path is "X:" and the separator; off Windows that is a
	/// folder (or link) named "X:" in the working directory.
	/// </summary>
	[Serializable]
	public class DriveLetter : IComparable
	{
		/// <summary>
		/// Built from '\0', so its Drive is "\0:" and it equals any other DriveLetter made from
		/// '\0'.
		/// </summary>
		public static readonly DriveLetter None = new DriveLetter('\0');

		private char letter;

		public DriveLetter(char letter)
		{
			// Upper-casing with the invariant culture makes 'c' and 'C' equal, hash alike and sort
			// together.
			this.letter = char.ToUpperInvariant(letter);
		}

		public char Letter
		{
			get { return letter; }
		}

		/// <summary>"C:"</summary>
		public string Drive
		{
			get { return letter + ":"; }
		}

		/// <summary>"C:\" (on Windows)</summary>
		public string Path
		{
			get { return Drive + System.IO.Path.DirectorySeparatorChar; }
		}

		public int CompareTo(object obj)
		{
			// Compares letter codes ordinally. A non-DriveLetter argument throws
			// InvalidCastException, and null throws NullReferenceException.
			return letter.CompareTo(((DriveLetter)obj).letter);
		}

		public override bool Equals(object obj)
		{
			DriveLetter other = obj as DriveLetter;
			return !ReferenceEquals(other, null) && other.letter == letter;
		}

		public override int GetHashCode()
		{
			return letter.GetHashCode();
		}

		public static bool operator ==(DriveLetter a, DriveLetter b)
		{
			// ReferenceEquals keeps this null check from calling the operator again. Two nulls are
			// equal; null and a value are not.
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(DriveLetter a, DriveLetter b)
		{
			return !(a == b);
		}

		public override string ToString()
		{
			return Drive;
		}
	}

	/// <summary>A partition of a disk, by the disk's and the partition's index.</summary>
	[Serializable]
	public class DiskPartition
	{
		private int diskIndex;
		private int partitionIndex;

		public DiskPartition(int diskIndex, int partitionIndex)
		{
			this.diskIndex = diskIndex;
			this.partitionIndex = partitionIndex;
		}

		public int DiskIndex
		{
			get { return diskIndex; }
		}

		public int PartitionIndex
		{
			get { return partitionIndex; }
		}
	}

	/// <summary>A formatted volume on a partition.</summary>
	[Serializable]
	public class DiskVolume
	{
		private DiskPartition partition;
		private string volumeName;
		private long volumeSerialNumber;
		private string volumeID;
		/// <summary>
		/// Private and set only by the copy constructor, so a volume built with the public
		/// constructor reports Size 0.
		/// </summary>
		private ulong size;

		public DiskVolume(DiskPartition partition, string volumeName, long volumeSerialNumber, string volumeID)
		{
			this.partition = partition;
			this.volumeName = volumeName;
			this.volumeSerialNumber = volumeSerialNumber;
			this.volumeID = volumeID;
		}

		protected DiskVolume(DiskVolume volume)
			: this(volume.partition, volume.volumeName, volume.volumeSerialNumber, volume.volumeID)
		{
			this.size = volume.size;
		}

		public string VolumeID
		{
			get { return volumeID; }
		}

		public long VolumeSerialNumber
		{
			get { return volumeSerialNumber; }
		}

		public int PartitionIndex
		{
			// A volume without a partition reports index 0.
			get { return partition == null ? 0 : partition.PartitionIndex; }
		}

		public ulong Size
		{
			get { return size; }
		}

		public string VolumeName
		{
			get { return volumeName; }
		}
	}
}

namespace WelmeVio.IO
{
	/// <summary>Where a disk is attached to a machine (controller and location), compared by value.</summary>
	[Serializable]
	public class DriveDeviceInfo
	{
		private string controller;
		private int location;

		public DriveDeviceInfo(string controller, int location)
		{
			this.controller = controller;
			this.location = location;
		}

		public override bool Equals(object obj)
		{
			DriveDeviceInfo other = obj as DriveDeviceInfo;
			return !ReferenceEquals(other, null) && other.controller == controller && other.location == location;
		}

		public override int GetHashCode()
		{
			// A null controller hashes as "", matching Equals, where two null controllers compare
			// equal.
			return (controller ?? "").GetHashCode() ^ location;
		}

		public static bool operator ==(DriveDeviceInfo a, DriveDeviceInfo b)
		{
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(DriveDeviceInfo a, DriveDeviceInfo b)
		{
			return !(a == b);
		}
	}
}
