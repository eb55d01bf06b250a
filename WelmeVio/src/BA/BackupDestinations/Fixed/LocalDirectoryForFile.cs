using System;

namespace WelmeVio.BA.BackupDestinations.Fixed
{
	/// <summary>A backup file in a directory of this machine.</summary>
	[Serializable]
	public class LocalDirectoryForFile : BackupDestination
	{
		private string destinationPath;

		public string DestinationPath
		{
			get { return destinationPath; }
			set { destinationPath = value; }
		}
	}
}
