/*
 * Defines destinations whose media leaves the machine: an optical drive that may write first to a
 * local cache folder, and a tape drive fed from a named media pool in a named library. Both share
 * MediaCheckOptions, whose ManageMedia starts as true. The optical drive offers only the daily
 * scheme, and the tape drive offers only the generic rotation schemes.
 */
using System;
using WelmeVio.BA.BackupSchemes;

namespace WelmeVio.BA.BackupDestinations.Portable
{
	[Serializable]
	public class MediaCheckOptions
	{
		private bool manageMedia = true;

		public bool ManageMedia
		{
			get { return manageMedia; }
			set { manageMedia = value; }
		}
	}

	/// <summary>A destination whose media is taken away: optical discs, tapes.</summary>
	[Serializable]
	public abstract class PortableDestination : BackupDestination
	{
		private MediaCheckOptions mediaCheckOptions = new MediaCheckOptions();

		public MediaCheckOptions MediaCheckOptions
		{
			get { return mediaCheckOptions; }
		}
	}

	/// <summary>A backup file burnt to an optical disc, made first in a local cache folder.</summary>
	[Serializable]
	public class OpticalDriveForFile : PortableDestination
	{
		/// <summary>
		/// Stored as a bare char, which stays '\0' until it is set.
		/// </summary>
		private char driveLetter;
		private string driveDescription = "";
		private int writeSpeed;
		private string writeSpeedDescription = "";
		private bool hasLocalCache;
		/// <summary>
		/// This object always exists. NTBackupEngine writes into LocalCache.Directory only when
		/// HasLocalCache is true, and it refuses an optical destination without a cache.
		/// </summary>
		private BackupCache localCache = new BackupCache();

		public char DriveLetter
		{
			get { return driveLetter; }
			set { driveLetter = value; }
		}

		public string DriveDescription
		{
			get { return driveDescription; }
			set { driveDescription = value; }
		}

		public int WriteSpeed
		{
			get { return writeSpeed; }
			set { writeSpeed = value; }
		}

		public string WriteSpeedDescription
		{
			get { return writeSpeedDescription; }
			set { writeSpeedDescription = value; }
		}

		public bool HasLocalCache
		{
			get { return hasLocalCache; }
			set { hasLocalCache = value; }
		}

		public BackupCache LocalCache
		{
			get { return localCache; }
		}

		public override BackupScheme[] GetBackupSchemes()
		{
			// Offers only the daily scheme, with none of the generic ones.
			return new BackupScheme[] { new DailyBackupScheme() };
		}
	}

	/// <summary>A backup to the tape drive of a library, from a media pool.</summary>
	[Serializable]
	public class SingleTapeDrive : PortableDestination
	{
		/// <summary>
		/// The library and pool are stored by name, not GUID. NTBackupEngine passes MediaPoolName
		/// to ntbackup as the /P pool.
		/// </summary>
		private string libraryName = "";
		private string mediaPoolName = "";
		private bool hardwareCompression;
		private bool retension;
		private bool performInventory;
		/// <summary>
		/// The timeout values are stored as plain integers, with no unit or range check here.
		/// </summary>
		private int performInventoryTimeout;
		private bool moveToFreeMedia;
		private int moveToFreeMediaTimeout;
		private bool startRSMBeforeBackup;

		public string LibraryName
		{
			get { return libraryName; }
			set { libraryName = value; }
		}

		public string MediaPoolName
		{
			get { return mediaPoolName; }
			set { mediaPoolName = value; }
		}

		public bool HardwareCompression
		{
			get { return hardwareCompression; }
			set { hardwareCompression = value; }
		}

		public bool Retension
		{
			get { return retension; }
			set { retension = value; }
		}

		public bool PerformInventory
		{
			get { return performInventory; }
			set { performInventory = value; }
		}

		public int PerformInventoryTimeout
		{
			get { return performInventoryTimeout; }
			set { performInventoryTimeout = value; }
		}

		public bool MoveToFreeMedia
		{
			get { return moveToFreeMedia; }
			set { moveToFreeMedia = value; }
		}

		public int MoveToFreeMediaTimeout
		{
			get { return moveToFreeMediaTimeout; }
			set { moveToFreeMediaTimeout = value; }
		}

		public bool StartRSMBeforeBackup
		{
			get { return startRSMBeforeBackup; }
			set { startRSMBeforeBackup = value; }
		}

		public override BackupScheme[] GetBackupSchemes()
		{
			// Called with no arguments, so the result is just the six generic rotation schemes.
			return WithGenericSchemes();
		}
	}
}
