using System;
using WelmeVio.BA.BackupSchemes;

namespace WelmeVio.BA.BackupDestinations
{
	/// <summary>Where a job's backups go, with the scheme that rotates them.</summary>
	[Serializable]
	public abstract class BackupDestination
	{
		private BackupScheme backupScheme;

		public BackupScheme BackupScheme
		{
			get { return backupScheme; }
			set { backupScheme = value; }
		}
	}
}
