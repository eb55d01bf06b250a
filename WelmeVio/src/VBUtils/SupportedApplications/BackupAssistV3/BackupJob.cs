using System;

namespace WelmeVio.VBUtils.SupportedApplications.BackupAssistV3
{
	/// <summary>
	/// Enum values are read by name, ignoring case, or by number, so neither the names nor the
	/// order of members can change.
	/// </summary>
	public enum BackupDestinationEnum { DVD, File, Tape }
	public enum SnapshotManagerEnum { None, LocalDirectory, VolumeShadowCopy }
	public enum MailboxGroupingMethodEnum { IndividualMailbox, SameDomain, SingleFile, SingleSubdirectory }
	public enum MailboxSelectionEnum { AllMailboxes, IncludeMailboxesSelected, IncludeMailboxesNotSelected }
	public enum FileDirectoryDeleteMethodEnum { AfterDays, AfterNumberOfBackups, AfterSpaceAvailable }
	public enum FileCompressLevelEnum { Best, Normal, Quick }
	public enum FileNamingMethodEnum { TodaysDate, SpecifiedName, WeeklyScheme }
	public enum BackupMethodEnum { Full, Incremental, Differential, Copy, Daily }
	public enum BackupModeEnum { Overwrite, Append }

	/// <summary>A job of the old version.</summary>
	public class BackupJob : V3Object
	{
		/// <summary>
		/// Each property reads the value of its own name under the job's path,
		/// "Jobs.&lt;i&gt;.&lt;name&gt;", so renaming a property changes what it reads.
		/// </summary>
		public string KeyName { get; set; }
		public string JobName { get; set; }
		public string JobDescription { get; set; }
		public string SchemeProgID { get; set; }
		public bool Suspended { get; set; }
		public bool IncludeSundays { get; set; }
		public bool IncludeSaturdays { get; set; }
		/// <summary>
		/// An empty value reads as DateTime.MinValue; others are parsed with the invariant culture.
		/// </summary>
		public DateTime BackupTime { get; set; }
		/// <summary>
		/// Fill calls into get-only parts as they stand, so each needs its initializer; a null part
		/// would throw.
		/// </summary>
		public JobOptions Options { get; } = new JobOptions();
		public SQLOptions SQL { get; } = new SQLOptions();
		public NotificationOptions Notification { get; } = new NotificationOptions();
		public SchemeOptionSettings SchemeOptions { get; } = new SchemeOptionSettings();
	}

	public class JobOptions : V3Object
	{
		public int BackupTimeout { get; set; }
		public string ExtraCommandLineParameters { get; set; }
		public bool Verify { get; set; }
		public BackupDestinationEnum Destination { get; set; }
		public SnapshotManagerEnum SnapshotManager { get; set; }
		public bool RetryOpenFiles { get; set; }
		public string OpenFileBackupPath { get; set; }
		public string ExchangeServer { get; set; }
		/// <summary>Storage groups (or "group\store"), ';'-separated.</summary>
		public string ExchangeInformationStores { get; set; }
		public string ExchangeDomainController { get; set; }
		public string ExchangeBackupPath { get; set; }
		/// <summary>Mailboxes, '!'-separated.</summary>
		public string ExchangeMailboxes { get; set; }
		public bool ExchangeMailboxBackup { get; set; }
		public bool ExchangeMailboxIncludeInBackup { get; set; }
		public MailboxGroupingMethodEnum ExchangeMailboxGroupingMethod { get; set; }
		public MailboxSelectionEnum ExchangeMailboxSelection { get; set; }
		/// <summary>Excluded files ("folder\pattern", " /s" for below too), separated by (char)1.</summary>
		public string FilesToExclude { get; set; }
		public bool SystemState { get; set; }
		/// <summary>The job's NTBackup selection file (UTF-16).</summary>
		public string SelectionFile { get; set; }
		public bool StartRSM { get; set; }
		/// <summary>
		/// DVD and File share one type, read under "Options.DVD." and "Options.File." of the job.
		/// </summary>
		public FileOptions DVD { get; } = new FileOptions();
		public FileOptions File { get; } = new FileOptions();
		public TapeOptions Tape { get; } = new TapeOptions();
	}

	/// <summary>Where a backup file is written and how old ones are deleted; DVD jobs use the burner and compression parts.</summary>
	public class FileOptions : V3Object
	{
		public string BurnerDrive { get; set; }
		public string WorkingDirectory { get; set; }
		public string File { get; set; }
		public FileNamingMethodEnum FileNamingMethod { get; set; }
		public bool FileDirectoryDelete { get; set; }
		public bool FileDirectoryDeleteAlternative { get; set; }
		public FileDirectoryDeleteMethodEnum FileDirectoryDeleteMethod { get; set; }
		public int FileDirectoryDeleteAge { get; set; }
		/// <summary>In MB.</summary>
		public long FileDirectoryDeleteMinimumSpace { get; set; }
		public bool FileCompress { get; set; }
		public string FileCompressMethod { get; set; }
		public string FileCompressP { get; set; }
		public FileCompressLevelEnum FileCompressLevel { get; set; }
		public bool FileCopy { get; set; }
		public string FileCopyLocation { get; set; }
	}

	public class TapeOptions : V3Object
	{
		public string TapeDevice { get; set; }
		public string MediaPool { get; set; }
		public bool HardwareCompression { get; set; }
		public bool Retension { get; set; }
		public bool Inventory { get; set; }
		public bool Free { get; set; }
		/// <summary>In seconds.</summary>
		public int InventoryTimeout { get; set; }
		public int FreeTimeout { get; set; }
	}

	public class SQLOptions : V3Object
	{
		public bool DoSQLBackup { get; set; }
		/// <summary>
		/// Read from "SQL.Jobs.Count" and "SQL.Jobs.&lt;i&gt;." under the job; an empty Count gives
		/// an empty array, never null.
		/// </summary>
		public BackupJobSQLJob[] Jobs { get; set; }
	}

	public class BackupJobSQLJob : V3Object
	{
		public string WorkingDirectory { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public string ServerName { get; set; }
		/// <summary>Databases, ';'-separated.</summary>
		public string Databases { get; set; }
	}

	public class NotificationOptions : V3Object
	{
		public bool EmailReminder { get; set; }
		public bool NetSendReminder { get; set; }
		public bool EmailReport { get; set; }
		public bool PrintReport { get; set; }
		public bool EmailMaintenance { get; set; }
		/// <summary>
		/// Parsed with the invariant culture; an empty value gives DateTime.MinValue.
		/// </summary>
		public DateTime ReminderTime { get; set; }
		public string MaintenanceMessage { get; set; }
		public string MaintenanceSubject { get; set; }
	}

	/// <summary>The options of the weekly schemes; day lists start on Sunday.</summary>
	public class SchemeOptionSettings : V3Object
	{
		public int DailyNWeeklyNumber { get; set; }
		/// <summary>1 is Sunday.</summary>
		public int DailyNWeeklyDay { get; set; }
		public DateTime DailyNWeeklyStart { get; set; }
		/// <summary>
		/// Bool lists are read at least seven long, one per day from Sunday; a day missing from the
		/// value reads as false.
		/// </summary>
		public bool[] DailyNWeeklyBackupDays { get; set; }
		/// <summary>
		/// Method and mode lists hold only as many items as the value has, so they can be shorter
		/// than the seven-day bool lists.
		/// </summary>
		public BackupMethodEnum[] DailyNWeeklyBackupMethods { get; set; }
		public BackupModeEnum[] DailyNWeeklyBackupModes { get; set; }
		public bool[] DailyNWeeklyBackupEject { get; set; }
		public bool[] DailyNWeeklyBackupSwap { get; set; }
		public int NWeekNumber { get; set; }
		public DateTime NWeekStart { get; set; }
		public bool[] NWeekBackupDays { get; set; }
		public BackupMethodEnum[] NWeekBackupMethods { get; set; }
		public BackupModeEnum[] NWeekBackupModes { get; set; }
		public bool[] NWeekBackupEject { get; set; }
		public bool[] NWeekBackupSwap { get; set; }
	}
}
