using System;

namespace WelmeVio.BA.BackupSchemes
{
	[Serializable]
	public class RunNowConfiguration
	{
		private DateTime runNowTime;

		public RunNowConfiguration(DateTime runNowTime)
		{
			this.runNowTime = runNowTime;
		}

		public DateTime RunNowTime
		{
			get { return runNowTime; }
		}
	}

	/// <summary>When and how a destination's backups run.</summary>
	[Serializable]
	public abstract class BackupScheme
	{
		private bool runNowIsNormalOperation = true;

		/// <summary>Whether the last run-now asked for a normal run or one outside the schedule.</summary>
		public bool RunNowIsNormalOperation
		{
			get { return runNowIsNormalOperation; }
		}

		/// <summary>Prepares a run now: it runs at once, normally or outside the schedule, and travels with the job.</summary>
		public virtual bool RunNow(bool isNormalOperation, out RunNowConfiguration configuration)
		{
			runNowIsNormalOperation = isNormalOperation;
			configuration = new RunNowConfiguration(DateTime.Now);
			return true;
		}
	}
}
