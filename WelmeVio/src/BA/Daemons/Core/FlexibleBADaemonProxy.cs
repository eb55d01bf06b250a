using System;
using WelmeVio.BA.BackupJobs;
using WelmeVio.Commands;
using WelmeVio.Daemons;

namespace WelmeVio.BA.Daemons.Core
{
	/// <summary>Reaches the job daemon through whichever invoker it is given.</summary>
	public class FlexibleBADaemonProxy
	{
		private static FlexibleBADaemonProxy instance;

		private JobsProxy jobs;

		private FlexibleBADaemonProxy(ICommandInvoker invoker)
		{
			jobs = new JobsProxy(invoker);
		}

		/// <summary>Points the proxy at a job daemon; <c>verify</c> checks at once that it answers.</summary>
		public static void SetInstance(ICommandInvoker invoker, bool verify)
		{
			instance = new FlexibleBADaemonProxy(invoker);
			if (verify)
				instance.Jobs.ListJobs();
		}

		public static FlexibleBADaemonProxy Instance
		{
			get { return instance; }
		}

		public JobsProxy Jobs
		{
			get { return jobs; }
		}
	}

	/// <summary>The job store of the job daemon.</summary>
	public class JobsProxy
	{
		#region Command

		private enum Operation
		{
			Add,
			Fetch,
			FetchByKey,
			List,
			Remove,
			RunNow
		}

		[Serializable]
		private class JobsCommand : Command
		{
			private Operation operation;
			private BackupJob job;
			private string name;
			private DateTime time;

			public JobsCommand(Operation operation, BackupJob job, string name, DateTime time)
			{
				this.operation = operation;
				this.job = job;
				this.name = name;
				this.time = time;
			}

			public override string DaemonName
			{
				get { return typeof(BACommandDaemon).Name; }
			}

			public override object Execute(CommandDaemon daemon)
			{
				BACommandDaemon jobs = (BACommandDaemon)daemon;
				switch (operation)
				{
					case Operation.Add:
						return jobs.AddJob(job);
					case Operation.Fetch:
						return jobs.FetchJob(name);
					case Operation.FetchByKey:
						return jobs.FetchJobByKey(name);
					case Operation.List:
						return jobs.ListJobs();
					case Operation.Remove:
						jobs.RemoveJob(job);
						return null;
					default:
						return jobs.UpdateJobForRunNow(job, time);
				}
			}
		}

		#endregion

		private ICommandInvoker invoker;

		internal JobsProxy(ICommandInvoker invoker)
		{
			this.invoker = invoker;
		}

		/// <summary>Stores a new job and returns its key.</summary>
		public string AddJob(BackupJob job)
		{
			return (string)invoker.Invoke(new JobsCommand(Operation.Add, job, null, DateTime.MinValue));
		}

		/// <summary>A copy of the job of that name.</summary>
		public BackupJob FetchJob(string jobName)
		{
			return (BackupJob)invoker.Invoke(new JobsCommand(Operation.Fetch, null, jobName, DateTime.MinValue));
		}

		/// <summary>A copy of the job of that key.</summary>
		public BackupJob FetchJobByKey(string key)
		{
			return (BackupJob)invoker.Invoke(new JobsCommand(Operation.FetchByKey, null, key, DateTime.MinValue));
		}

		public BackupJob[] ListJobs()
		{
			return (BackupJob[])invoker.Invoke(new JobsCommand(Operation.List, null, null, DateTime.MinValue));
		}

		public void RemoveJob(BackupJob job)
		{
			invoker.Invoke(new JobsCommand(Operation.Remove, job, null, DateTime.MinValue));
		}

		/// <summary>Records a pending execution of the job at that time; <c>newJobScript</c> is the command that runs it.</summary>
		public void UpdateJobForRunNow(BackupJob job, DateTime runNowTime, out string newJobScript)
		{
			newJobScript = (string)invoker.Invoke(new JobsCommand(Operation.RunNow, job, null, runNowTime));
		}
	}
}
