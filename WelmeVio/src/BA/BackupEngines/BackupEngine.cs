using System;
using WelmeVio.BA.BackupDestinations;
using WelmeVio.BA.BackupJobs;

namespace WelmeVio.BA.BackupEngines
{
	/// <summary>An engine that runs along with a job's main engine (Exchange mailboxes, SQL databases).</summary>
	public interface IEmbeddedEngine
	{
		BackupDestination Destination { get; }
		object Selections { get; }
	}

	/// <summary>What backs a job up: it runs the job's selections to the job's destination.</summary>
	[Serializable]
	public abstract class BackupEngine
	{
		public abstract object Selections { get; }

		/// <summary>The destinations this engine can back up to, new each time.</summary>
		public abstract BackupDestination[] GetDestinations();

		/// <summary>Backs the job up; throws when the backup fails.</summary>
		public abstract void Run(BackupJob job, string executionKey);
	}
}
