using System;
using WelmeVio.BA.BackupDestinations;
using WelmeVio.BA.BackupEngines;

namespace WelmeVio.BA.BackupJobs
{
	/// <summary>A stored backup job; Key is given by the job daemon when the job is added.</summary>
	[Serializable]
	public class BackupJob
	{
		#region Fields

		private string key;
		private string name;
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
			get { return backupEngine.Selections; }
		}

		#endregion
	}
}
