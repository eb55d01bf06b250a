/*
 * Describes where backups are written: an abstract destination that holds its rotation scheme and
 * a default reminder text, plus a cache folder setting whose retention rule is chosen by
 * BackupCacheType. Subclasses offer their schemes through GetBackupSchemes, and WithGenericSchemes
 * lets them put their own schemes ahead of the six generic rotation schemes.
 */
using System;
using System.Collections.Generic;
using WelmeVio.BA.BackupSchemes;

namespace WelmeVio.BA.BackupDestinations
{
	public enum BackupCacheType
	{
		UseDestinationDirectory,
		UseExistingDirectory,
		DateRange,
		NumberOfBackups,
		HardDiskSpaceRemaining
	}

	/// <summary>A folder of backups and how long they are kept there.</summary>
	[Serializable]
	public class BackupCache
	{
		private string directory = "";
		/// <summary>
		/// Type decides which of the counters below applies, and by default backups stay in the
		/// destination directory itself. All values are stored as given, with no range check.
		/// </summary>
		private BackupCacheType type = BackupCacheType.UseDestinationDirectory;
		private int numberOfDaysToKeep;
		private int numberOfBackupsToKeep;
		private long spaceLeftOnDisk;

		public string Directory
		{
			get { return directory; }
			set { directory = value; }
		}

		public BackupCacheType Type
		{
			get { return type; }
			set { type = value; }
		}

		public int NumberOfDaysToKeep
		{
			get { return numberOfDaysToKeep; }
			set { numberOfDaysToKeep = value; }
		}

		public int NumberOfBackupsToKeep
		{
			get { return numberOfBackupsToKeep; }
			set { numberOfBackupsToKeep = value; }
		}

		public long SpaceLeftOnDisk
		{
			get { return spaceLeftOnDisk; }
			set { spaceLeftOnDisk = value; }
		}
	}

	/// <summary>The reminder a destination suggests before its backup.</summary>
	[Serializable]
	public class ReminderText
	{
		private string defaultSubject;
		private string defaultMessage;

		public ReminderText(string defaultSubject, string defaultMessage)
		{
			this.defaultSubject = defaultSubject;
			this.defaultMessage = defaultMessage;
		}

		public string DefaultSubject
		{
			get { return defaultSubject; }
		}

		public string DefaultMessage
		{
			get { return defaultMessage; }
		}
	}

	/// <summary>Where a job's backups go, with the scheme that rotates them.</summary>
	[Serializable]
	public abstract class BackupDestination
	{
		private BackupScheme backupScheme;
		/// <summary>
		/// Each destination gets its own ReminderText. It has no setter, so the default subject and
		/// message are fixed per instance.
		/// </summary>
		private ReminderText reminderTextDefault = new ReminderText("Backup reminder", "Please make sure the backup media is ready for tonight's backup.");

		public BackupScheme BackupScheme
		{
			get { return backupScheme; }
			set { backupScheme = value; }
		}

		public ReminderText ReminderTextDefault
		{
			get { return reminderTextDefault; }
		}

		/// <summary>The schemes this destination offers, new each time.</summary>
		public abstract BackupScheme[] GetBackupSchemes();

		/// <summary>The given schemes followed by the generic rotation schemes.</summary>
		protected static BackupScheme[] WithGenericSchemes(params BackupScheme[] first)
		{
			// With no arguments the result is just the six generic schemes. For example, one fixed
			// scheme gives seven, with that scheme first. Every call builds new instances, so
			// changing one does not affect the result of another call.
			List<BackupScheme> schemes = new List<BackupScheme>(first);
			schemes.AddRange(new BackupScheme[] { new GenericBasic(), new GenericIntermediate(), new GenericProfessional(), new GenericGFS(), new GenericDailyNWeekly(), new GenericNWeekDaily() });
			return schemes.ToArray();
		}
	}
}
