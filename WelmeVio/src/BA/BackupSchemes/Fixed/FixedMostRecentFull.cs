using System;

namespace WelmeVio.BA.BackupSchemes.Fixed
{
	/// <summary>Keeps only the most recent full backup.</summary>
	[Serializable]
	public class FixedMostRecentFull : BackupScheme
	{
		private string backupFilename;

		public string BackupFilename
		{
			get { return backupFilename; }
			set { backupFilename = value; }
		}
	}
}
