/*
 * Holds a stored backup job: its identity, open-file handling, notifications, destination and
 * engine. The engine decides what is backed up and the destination decides where it goes.
 * Selections passes straight through to the engine, so BackupEngine must be set first.
 * OpenFileSettings chooses the open-file manager and an optional working directory.
 */
using System;
using WelmeVio.BA.BackupDestinations;
using WelmeVio.BA.BackupEngines;
using WelmeVio.BA.Notifications;

namespace WelmeVio.BA.BackupJobs
{
	/// <summary>A stored backup job; Key is given by the job daemon when the job is added.</summary>
	[Serializable]
	public class BackupJob
	{
		#region Fields

		private string key;
		private string name;
		private string description = "";
		private bool suspended;
		private OpenFileSettings openFileOptions = new OpenFileSettings();
		private NotificationCollection notifications = new NotificationCollection();
		/// <summary>
		/// Destination and engine are set independently. NTBackupEngine.Run throws for a
		/// destination type it does not handle, so the two must fit each other.
		/// </summary>
		private BackupDestination destination;
		private BackupEngine backupEngine;

		#endregion

		#region Properties

		public string Key
		{
			get { return key; }
			set { key = value; }
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string Description
		{
			get { return description; }
			set { description = value; }
		}

		public bool Suspended
		{
			get { return suspended; }
			set { suspended = value; }
		}

		public OpenFileSettings OpenFileOptions
		{
			get { return openFileOptions; }
			set { openFileOptions = value; }
		}

		public NotificationCollection Notifications
		{
			get { return notifications; }
		}

		public BackupDestination Destination
		{
			get { return destination; }
			set { destination = value; }
		}

		public BackupEngine BackupEngine
		{
			get { return backupEngine; }
			set { backupEngine = value; }
		}

		/// <summary>The engine's selections.</summary>
		public object Selections
		{
			// Throws NullReferenceException when no engine has been set.
			get { return backupEngine.Selections; }
		}

		#endregion
	}
}

namespace WelmeVio.BA.BackupJobs
{
	public enum OpenFileManagerType
	{
		Default,
		LocalDirectory,
		PermanentVSS
	}

	/// <summary>How files that are open during the backup are handled.</summary>
	[Serializable]
	public class OpenFileSettings
	{
		/// <summary>
		/// Starts with the Default manager, no file copy and an empty working directory.
		/// </summary>
		private OpenFileManagerType ofm = OpenFileManagerType.Default;
		private bool fileCopy;
		private string openFileWorkingDirectory = "";

		public OpenFileManagerType OFM
		{
			get { return ofm; }
			set { ofm = value; }
		}

		public bool FileCopy
		{
			get { return fileCopy; }
			set { fileCopy = value; }
		}

		public string OpenFileWorkingDirectory
		{
			get { return openFileWorkingDirectory; }
			set { openFileWorkingDirectory = value; }
		}
	}
}
