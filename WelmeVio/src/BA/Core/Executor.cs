using System;
using System.ComponentModel;
using System.Threading;
using WelmeVio.BA.BackupJobs;
using WelmeVio.BA.Daemons.Core;
using WelmeVio.Logging;

namespace WelmeVio.BA.Core
{
	public class ExecutionCompleteEventArgs : EventArgs
	{
	}

	public delegate void ExecutionCompleteEventHandler(object sender, ExecutionCompleteEventArgs args);

	/// <summary>
	/// Runs one execution's job through its backup engine on a worker thread, records Running and
	/// then Succeeded or Failed on the execution, and always raises ExecutionComplete on the
	/// thread of the object it was given.
	/// </summary>
	public class Executor
	{
		#region Fields

		private BackupJobExecution execution;
		private ISynchronizeInvoke owner;
		private BackupJob job;
		private Exception initializeError;

		public event ExecutionCompleteEventHandler ExecutionComplete;

		#endregion

		#region Instance

		public Executor(BackupJobExecution execution, ISynchronizeInvoke owner)
		{
			this.execution = execution;
			this.owner = owner;
		}

		#endregion

		#region Instance Methods

		/// <summary>Loads the execution's job; a failure is kept and reported by the run.</summary>
		public void Initialize()
		{
			try
			{
				job = FlexibleBADaemonProxy.Instance.Jobs.FetchJobByKey(execution.JobKey);
			}
			catch (Exception ex)
			{
				initializeError = ex;
			}
		}

		public void RunAsync()
		{
			Thread worker = new Thread(Run);
			worker.IsBackground = true;
			worker.Start();
		}

		private void Run()
		{
			string key = execution.Key;
			try
			{
				if (initializeError != null)
					throw initializeError;
				execution.Record(BackupExecutionStatus.Running);
				EventLog.AlternateLog("Executor", "Backup of job '" + job.Name + "' started. Execution key: " + key);
				job.BackupEngine.Run(job, key);
				execution.Record(BackupExecutionStatus.Succeeded);
				EventLog.AlternateLog("Executor", "Backup of job '" + job.Name + "' succeeded. Execution key: " + key);
			}
			catch (Exception ex)
			{
				try
				{
					execution.Record(BackupExecutionStatus.Failed);
				}
				catch
				{
				}
				EventLog.LogError(ErrorLevel.Critical, "Executor", "", "The backup failed: " + ex.Message + " Execution key: " + key);
			}
			finally
			{
				owner.BeginInvoke(new ExecutionCompleteEventHandler(RaiseExecutionComplete), new object[] { this, new ExecutionCompleteEventArgs() });
			}
		}

		private void RaiseExecutionComplete(object sender, ExecutionCompleteEventArgs args)
		{
			if (ExecutionComplete != null)
				ExecutionComplete(sender, args);
		}

		#endregion
	}
}
