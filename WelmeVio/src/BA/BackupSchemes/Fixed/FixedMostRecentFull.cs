using System;
using WelmeVio.BA.BackupDestinations;

namespace WelmeVio.BA.BackupSchemes.Fixed
{
	/// <summary>Keeps the most recent full backup in one file; older ones are kept as its cache says.</summary>
	[Serializable]
	public class FixedMostRecentFull : DailyBackupScheme
	{
		private string backupFilename;
		private BackupCache backupCache = new BackupCache();

		public string BackupFilename
		{
			get { return backupFilename; }
			set { backupFilename = value; }
		}

		public BackupCache GetBackupCache()
		{
			return backupCache;
		}
	}
}

namespace WelmeVio.BA.BackupSchemes.Fixed.SQL
{
	/// <summary>The scheme of the SQL backups made along with a job.</summary>
	[Serializable]
	public class EmbeddedSQL : BackupScheme
	{
		private BackupCache cache = new BackupCache();

		public BackupCache Cache
		{
			get { return cache; }
		}
	}
}
