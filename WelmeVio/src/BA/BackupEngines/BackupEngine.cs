using System;
using WelmeVio.BA.BackupJobs;

namespace WelmeVio.BA.BackupEngines
{
	/// <summary>What backs a job up: it runs the job's selections to the job's destination.</summary>
	[Serializable]
	public abstract class BackupEngine
	{
		public abstract object Selections { get; }

		/// <summary>Backs the job up; throws when the backup fails.</summary>
		public abstract void Run(BackupJob job, string executionKey);
	}
}
