using System;
using System.Collections.Generic;
using WelmeVio.BA.BackupJobs;
using WelmeVio.Commands.Remoting;
using WelmeVio.Daemons;
using WelmeVio.Settings;

namespace WelmeVio.BA.Daemons.Core
{
	/// <summary>
	/// Keeps the jobs ("Job.&lt;key&gt;") and their executions in the data folder, writing each
	/// change through at once.
	/// </summary>
	public class BACommandDaemon : CommandDaemon
	{
		public enum RunMode
		{
			SingleThreaded
		}

		private const string JobPrefix = "Job.";
		private const string LastJobKey = "LastJobKey";

		public static BACommandDaemon CreateInstance(RunMode runMode)
		{
			return new BACommandDaemon();
		}

		#region Jobs

		internal string AddJob(BackupJob job)
		{
			// Keys only go up, so a removed job's key and executions never pass to a new job.
			byte[] last = SettingsStore.Read(LastJobKey);
			int key = Math.Max(NextNumber(JobPrefix), last == null ? 1 : (int)SettingsStore.Deserialize(last) + 1);
			SettingsStore.Write(LastJobKey, SettingsStore.Serialize(key));
			job.Key = key.ToString();
			SaveJob(job);
			return job.Key;
		}

		/// <summary>The job of that name (of several, the one added first), else the job of that key.</summary>
		internal BackupJob FetchJob(string jobName)
		{
			BackupJob[] jobs = ListJobs();
			foreach (BackupJob job in jobs)
			{
				if (job.Name == jobName)
					return job;
			}
			foreach (BackupJob job in jobs)
			{
				if (job.Key == jobName)
					return job;
			}
			throw new ArgumentException("There is no job named '" + jobName + "'.");
		}

		internal BackupJob FetchJobByKey(string key)
		{
			return LoadJob(key);
		}

		internal BackupJob[] ListJobs()
		{
			List<int> keys = Numbers(JobPrefix);
			keys.Sort();
			List<BackupJob> jobs = new List<BackupJob>();
			foreach (int key in keys)
				jobs.Add(LoadJob(key.ToString()));
			return jobs.ToArray();
		}

		internal void RemoveJob(BackupJob job)
		{
			SettingsStore.Delete(JobPrefix + job.Key);
		}

		/// <summary>
		/// Takes the run-now state of the job's scheme into the stored job and records a pending
		/// execution of it at that time; returns the command that runs it.
		/// </summary>
		internal string UpdateJobForRunNow(BackupJob job, DateTime runNowTime)
		{
			BackupJob stored = LoadJob(job.Key);
			stored.Destination.BackupScheme = job.Destination.BackupScheme;
			SaveJob(stored);

			string executionKey = job.Key + "." + NextNumber(BackupJobExecution.KeyPrefix + job.Key + ".");
			BackupJobExecution execution = new BackupJobExecution(executionKey, job.Key, runNowTime, job.Destination.BackupScheme.RunNowIsNormalOperation);
			SettingsStore.Write(execution.StoreKey, execution.SettingsBytes);
			return "BAExecutor " + executionKey;
		}

		/// <summary>The keys of the pending executions whose time has come.</summary>
		public string[] DuePendingExecutions(DateTime now)
		{
			lock (this)
			{
				List<string> due = new List<string>();
				foreach (string key in SettingsStore.Keys(BackupJobExecution.KeyPrefix))
				{
					string executionKey = key.Substring(BackupJobExecution.KeyPrefix.Length);
					BackupJobExecution execution = new BackupJobExecution(executionKey);
					if (execution.CurrentStatus == BackupExecutionStatus.Pending && execution.RunTime <= now)
						due.Add(executionKey);
				}
				return due.ToArray();
			}
		}

		private BackupJob LoadJob(string key)
		{
			byte[] data = SettingsStore.Read(JobPrefix + key);
			if (data == null)
				throw new ArgumentException("There is no job with key '" + key + "'.");
			return (BackupJob)SettingsStore.Deserialize(data);
		}

		private void SaveJob(BackupJob job)
		{
			SettingsStore.Write(JobPrefix + job.Key, SettingsStore.Serialize(job));
		}

		/// <summary>The numbers that follow <c>prefix</c> in the stored keys.</summary>
		private static List<int> Numbers(string prefix)
		{
			List<int> numbers = new List<int>();
			foreach (string key in SettingsStore.Keys(prefix))
			{
				int number;
				if (int.TryParse(key.Substring(prefix.Length), out number))
					numbers.Add(number);
			}
			return numbers;
		}

		private static int NextNumber(string prefix)
		{
			int next = 1;
			foreach (int number in Numbers(prefix))
				next = Math.Max(next, number + 1);
			return next;
		}

		#endregion
	}

	public class BADaemonCommandInvoker : IpcCommandInvoker
	{
		public BADaemonCommandInvoker(IpcConnectionSpecification specification) : base(specification)
		{
		}
	}
}
