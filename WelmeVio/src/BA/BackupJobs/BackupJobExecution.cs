/*
 * Keeps one run of a backup job as a stored setting whose fields marked [Setting] are saved and
 * loaded under SettingsKey. The public constructor reads an existing run back from the store by
 * its execution key. The internal constructor builds a new Pending run in memory and does not save
 * it. Record is the one method that changes the status, and it saves straight away.
 */
using System;
using System.Runtime.Serialization;
using WelmeVio.Settings;

namespace WelmeVio.BA.BackupJobs
{
	public enum BackupExecutionStatus
	{
		New,
		Pending,
		Running,
		Succeeded,
		Failed
	}

	/// <summary>
	/// One run of a job, kept as a setting under its execution key "&lt;job key&gt;.&lt;seq&gt;".
	/// An execution that is not kept stays New.
	/// </summary>
	[Serializable]
	public class BackupJobExecution : SettingsBase
	{
		#region Fields

		/// <summary>
		/// This field has no [Setting] mark; it names the stored entry through SettingsKey instead
		/// of being one of its saved values.
		/// </summary>
		private string executionKey;
		[Setting]
		private string jobKey;
		[Setting]
		private DateTime runTime;
		[Setting]
		private bool isNormalOperation = true;
		[Setting]
		private BackupExecutionStatus status = BackupExecutionStatus.New;

		#endregion

		#region Instance

		public BackupJobExecution(string executionKey)
		{
			this.executionKey = executionKey;
			// LoadSettings reads under SettingsKey, which is built from executionKey, so the
			// assignment has to come first.
			LoadSettings();
		}

		internal BackupJobExecution(string executionKey, string jobKey, DateTime runTime, bool isNormalOperation)
		{
			this.executionKey = executionKey;
			this.jobKey = jobKey;
			this.runTime = runTime;
			this.isNormalOperation = isNormalOperation;
			// BACommandDaemon.DuePendingExecutions picks up only Pending runs whose RunTime has
			// passed, so this status is what makes a new run due.
			this.status = BackupExecutionStatus.Pending;
		}

		protected BackupJobExecution(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		#endregion

		#region Properties

		public BackupExecutionStatus CurrentStatus
		{
			get { return status; }
		}

		public string Key
		{
			get { return executionKey; }
		}

		public string JobKey
		{
			get { return jobKey; }
		}

		public DateTime RunTime
		{
			get { return runTime; }
		}

		public bool IsNormalOperation
		{
			get { return isNormalOperation; }
		}

		internal static string KeyPrefix
		{
			// For job 3 and sequence 2, the stored key is "BackupJobExecution." + "3.2" =
			// "BackupJobExecution.3.2".
			get { return typeof(BackupJobExecution).Name + "."; }
		}

		protected override string SettingsKey
		{
			get { return KeyPrefix + executionKey; }
		}

		internal string StoreKey
		{
			get { return SettingsKey; }
		}

		#endregion

		#region Instance Methods

		public new void LoadSettings()
		{
			base.LoadSettings();
		}

		/// <summary>Records the state the run has reached.</summary>
		internal void Record(BackupExecutionStatus status)
		{
			this.status = status;
			// The status is saved as soon as it changes, so a run that stops part way keeps the
			// last status it recorded.
			SaveSettings();
		}

		#endregion
	}
}
