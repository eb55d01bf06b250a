/*
 * Converts a version 3 installation's settings and backup jobs into the newer job model, tracking
 * each step as an Activity. MakeActivities must run first, because it builds the tree whose keys
 * DoActivities looks up. DoActivities stops the old services and starts in-process daemons. It
 * then copies identity, mail, address and drive settings into global selections, and finally
 * rebuilds each v3 job and adds it through the daemon proxy. Conversion steps raise instance flags
 * and collect directory entries, and the four StringCollection properties later turn these into
 * HTML notices. One shared object is reached through Instance, and the v3 settings are read lazily
 * once.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Forms;
using WelmeVio.ServiceProcess;
using WelmeVio.Daemons;
using WelmeVio.Daemons.Settings;
using WelmeVio.Daemons.StandardLogging;
using WelmeVio.BA.Daemons.Core;
using System.IO;
using WelmeVio.BA.BackupDestinations.Portable;
using WelmeVio.BA.Interface;
using WelmeVio.BA.Notifications;
using WelmeVio.Commands;
using WelmeVio.Logging;
using System.Threading;
using WelmeVio.BA.ServiceProcess;
using WelmeVio.Activities;
using WelmeVio.Globalization;
using WelmeVio.Daemons.Settings.Configuration;
using BA = WelmeVio.BA;

namespace UpgraderV3
{

	public class UpgradeLogic
	{
		/// <summary>
		/// User-visible texts, each field marked with LocalizedSettingAttribute; the static
		/// constructor passes this type to LocalizedSettings.Load before any member runs. Most
		/// short texts label activities in the tree. One text is a dialog caption, the text with
		/// {0} gets the ExchangeServer value through string.Format, and the texts with strong tags
		/// are returned by the benefit, notice and unsupported-feature properties.
		/// </summary>
		[LocalizedSettingAttribute]
		private static string lsMigrateV3SettingsToV4 = "Migrate v3 settings to v5";
		[LocalizedSettingAttribute]
		private static string lsStopAndDisableBackupAssistV3Services = "Stop and disable BackupAssist v3 services";
		[LocalizedSettingAttribute]
		private static string lsNetworkBroadcastList = "Network broadcast list";
		[LocalizedSettingAttribute]
		private static string lsCannotContactExchangeServer = "Cannot contact Exchange Server";
		[LocalizedSettingAttribute]
		private static string lsWeWereUnableToConnectToYourExchangeServerPleaseV = "We were unable to connect to your Exchange Server '{0}'. Please verify that it is running, and that your backup user has administrative permissions on the Exchange Server.\n\nPress OK to try again, or Cancel to forcefully import your Version 3 settings (which may not work!)";
		[LocalizedSettingAttribute]
		private static string lsStartBackupAssistV4Services = "Start BackupAssist v5 services";
		[LocalizedSettingAttribute]
		private static string lsRestartBackupAssistV4Services = "Verify BackupAssist v5 services";
		[LocalizedSettingAttribute]
		private static string lsStopMigrationServices = "Stop migration services";
		[LocalizedSettingAttribute]
		private static string lsImportBackupJobs = "Import backup jobs";
		[LocalizedSettingAttribute]
		private static string lsMappedNetworkDrives = "Mapped network drives";
		[LocalizedSettingAttribute]
		private static string lsPrinterList = "Printer list";
		[LocalizedSettingAttribute]
		private static string lsEmailAddresses = "Email addresses";
		[LocalizedSettingAttribute]
		private static string lsEmailServer = "Email server";
		[LocalizedSettingAttribute]
		private static string lsBackupUserIdentity = "Backup user identity";
		[LocalizedSettingAttribute]
		private static string lsStartMigrationServices = "Start migration services";
		[LocalizedSettingAttribute]
		private static string lsStopBackupAssistV4Services = "Stop BackupAssist v5 services";
		[LocalizedSettingAttribute]
		private static string lsAnErrorOccurredWhileImportingFileSelectionsSomeO = "An error occurred while importing file selections. Some of your selections may not have imported correctly.\n\n";
		[LocalizedSettingAttribute]
		private static string lsStrongBackupStorageOptionsstrongWhenBackingUpToF = "<strong>Backup storage options</strong> - when backing up to file, BackupAssist offers a new range of storage options, including using the entire hard disk, using X Gig of space, keeping the last X backups, etc. This makes it easy to manage your backups and even share one backup device among multiple computers.";
		[LocalizedSettingAttribute]
		private static string lsStrongCustomizedTapemediaLabelsstrongYouHaveCust = "<strong>Customized tape/media labels</strong> - you have customized the tape/media labels in BackupAssist v3, and these customizations need to be reapplied to v5.";
		[LocalizedSettingAttribute]
		private static string lsStrongCustomizedEmailsstrongYouHaveCustomizedThe = "<strong>Customized emails</strong> - you have customized the emails in BackupAssist v3, and these customizations need to be reapplied to v5.";
		[LocalizedSettingAttribute]
		private static string lsStrongMaintenanceRemindersstrongYouMustSetUpTheS = "<strong>Maintenance reminders</strong> - you must set up the scheduling of maintenance reminders for each job - the scheduling could not be migrated from v3";
		[LocalizedSettingAttribute]
		private static string lsStrongPrebackupAndPostbackupScriptsstrongYouNeed = "<strong>Pre-backup and Post-backup scripts</strong> - you need to reapply your scripts to v5. Note that the variable names within the scripts have changed, and you can specify different scripts to run if the job succeeded or failed.";
		[LocalizedSettingAttribute]
		private static string lsStrongCompressionTypeIsNow7zstrongTheCompression = "<strong>Compression type is now 7z</strong> - the compression type for your backup file is now 7z. You may also make your compressed file a self-extracting executable by selection this option under the NTBackup Options tab in your job.";
		[LocalizedSettingAttribute]
		private static string lsStrongExchangeMailboxBackupsIncludedInBackupstro = "<strong>Exchange mailbox backups included in backup</strong> - your exchange mailbox backup directory (the directory containing the PST files) will be included in your main backup job. If you do not want the mailbox backup included in your main job, you can now set up a separate Exchange Mailbox backup job, and schedule it to run at a different time.";
		[LocalizedSettingAttribute]
		private static string lsStrongBackupDirectoriesSetToV3DefaultsstrongOneO = "<strong>Backup directories set to v3 defaults</strong> - one or more of your backup directories (eg. open file working directory, SQL directory, Exchange mailbox directory, backup directory, etc) was set to the Version 3 default, under ";
		[LocalizedSettingAttribute]
		private static string lsStrongDVDSchemesSchedulingstrongOpticalDrivesHav = "<strong>DVD Schemes / Scheduling</strong> - optical drives have a set of new schemes in BackupAssist v5. Your job has been assigned the default scheme. You can customize the scheduling from the Scheduling tab.";
		[LocalizedSettingAttribute]
		private static string lsStrongRemindersForFixedMediastrongYourV3BackupJo = "<strong>Reminders for fixed media</strong> - your v3 backup job was configured to send reminder messages to the backup operator. This job has been migrated to Version 5 as a fixed destination (eg. NAS, Local Directory), so reminder messages will not be sent. If you are using USB Hard Drives, we recommend you change the destination to USB HDD and add back the reminder emails.";
		[LocalizedSettingAttribute]
		private static string lsStrongBackuptofileJobImportstrongYourBackupJobHa = "<strong>Backup-to-file job import</strong> - your backup job has been imported to backup to a NAS. There are many new hardware destinations in Version 5 of BackupAssist that may suit your situation better. Please experiment with the software to see if it is more appropriate to change your job to backup to USB HDD, REV, QuikStor, NAS or Local Directory.";
		[LocalizedSettingAttribute]
		private static string lsStrongBackuptofileJobImportstrongYourBackupJobH2 = "<strong>Backup-to-file job import</strong> - your backup job has been imported to backup to a Local Directory. There are many new hardware destinations in Version 5 of BackupAssist that may suit your situation better. Please experiment with the software to see if it is more appropriate to change your job to backup to USB HDD, REV, QuikStor, NAS or Local Directory.";
		[LocalizedSettingAttribute]
		private static string lsStrongSQLServerRestoreWizardstrongRestoreDatabas = "<strong>SQL Server Restore Wizard</strong> - restore databases (including MSDE, SQL Express) using our straightforward wizard.";
		[LocalizedSettingAttribute]
		private static string lsStrongSQLServerBackupstrongNoPrerequisitesRequir = "<strong>SQL Server backup</strong> - no prerequisites required (formerly required the SQL Management Tools), and new 15-minute incremental backups give you point in time recovery options during the day, so you're guaranteed not to lose more than 15 minutes of work.";
		[LocalizedSettingAttribute]
		private static string lsStrongStandaloneExchangeSQLBackupsstrongYouMayNo = "<strong>Standalone Exchange / SQL backups</strong> - you may now schedule backups of Exchange mailboxes and SQL Server in separate jobs.";
		[LocalizedSettingAttribute]
		private static string lsStrongMediaTrackingstrongWhenThisFeatureIsActiva = "<strong>Media tracking</strong> - when this feature is activated, BackupAssist will track your media (tape, USB HDD, etc) to make sure that your users are swapping media properly. This helps ensure that that your backup strategy is being properly followed and implemented.";
		[LocalizedSettingAttribute]
		private static string lsStrongMediaUsageReportsstrongAtTheEndOfEachBacku = "<strong>Media usage reports</strong> - at the end of each backup, see how much space is being used and compression ratios achieved, to adequately plan for the future.";
		[LocalizedSettingAttribute]
		private static string lsStrongSQLServerBackupDirectorystrongWhenBackingU = "<strong>SQL Server backup directory</strong> - When backing up multiple servers or instances, all backups must go to the same directory. If you require different backup directories for different servers, use separate jobs.";
		[LocalizedSettingAttribute]
		private static string lsStrongCustomizedSchemeSchedulestrongYouHaveCusto = "<strong>Customized scheme / schedule</strong> - you have customized your schedule in v3 (eg. changed Full to Incremental, Differential or Daily backups, etc), and these customizations need to be reapplied to v5. Your job has been imported with a default scheme.";
		[LocalizedSettingAttribute]
		private static string lsStrongIndividualMailboxStoreBackupstrongFollowin = "<strong>Individual Mailbox Store Backup</strong> - Following the advice from Microsoft, we no longer support backing up individual Mailbox Stores using NTBackup. Instead, the entire Storage Group has been imported into BackupAssist.";
		[LocalizedSettingAttribute]
		private static string lsStrongBackupToNASAndCopyElsewherestrongWhenBacki = "<strong>Backup to NAS and copy elsewhere</strong> - When backing up NAS, you cannot copy the file elsewhere. You can, however, set it up to backup locally, leave a copy on your local hard drive, and then copy the backup to the NAS.";

		/// <summary>
		/// Backing field for Instance. It is created on first access and never replaced, so all
		/// flags and recipient lists below accumulate in this one object.
		/// </summary>
		private static UpgradeLogic instance = null;

		/// <summary>
		/// In-process daemons created by StartUpgradeServices and killed by StopUpgradeServices;
		/// keeping them in fields lets the later step reach the same objects. Every job
		/// registration in between goes through the proxies bound to them.
		/// </summary>
		private StandardLoggingCommandDaemon loggingDaemon;
		private SettingsCommandDaemon settingsDaemon;
		private BACommandDaemon baDaemon;

		/// <summary>
		/// Runs once before the class is first used, so LocalizedSettings.Load has seen this type
		/// before MakeActivities or any dialog reads the texts.
		/// </summary>
		static UpgradeLogic()
		{
			LocalizedSettings.Load(typeof(UpgradeLogic));
		}

		/// <summary>
		/// Lazy accessor: the first call creates the object through the private constructor, and
		/// every later call returns that same object.
		/// </summary>
		public static UpgradeLogic Instance
		{
			get
			{
				if (instance == null)
					instance = new UpgradeLogic();

				return instance;
			}
		}

		UpgradeLogic()
		{
		}

		/// <summary>
		/// Lazily created v3 settings reader. MakeActivities, the job conversion and the report
		/// properties all read through the v3 property, so they see the same job list and values.
		/// </summary>
		private WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.Settings v3_instance = null;
		private WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.Settings v3
		{
			get
			{
				if (v3_instance == null)
					v3_instance = new WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.Settings();

				return v3_instance;
			}
		}

		/// <summary>
		/// Set by MakeActivities and dereferenced by DoActivities, so MakeActivities must be called
		/// first.
		/// </summary>
		private ActivityCollection root;
		/// <summary>
		/// Result flags for the final report. They start false, are only ever set to true during
		/// conversion, and are read by ImportantNotices, ManualMigrationRequired and
		/// NoLongerSupported. Because nothing clears them, a single job that meets a condition is
		/// enough to show its notice.
		/// </summary>
		bool manualScripts = false;
		bool manualCustomScheme = false;
		bool cannotDoSQLBackupDirectory = false;
		bool cannotDoMailboxStore = false;
		bool cannotDoNasFileCopy = false;
		bool manualMaintenanceScheduling = false;
		bool noticeFileImportedAsNas = false;
		bool noticeFileImportedAsLocalDirectory = false;
		bool noticeReminderMessagesForFixedDestination = false;
		bool noticeDVDScheme = false;
		bool noticeCompressionIs7z = false;
		bool noticeBackupDirectoryMayBeDeleted = false;
		/// <summary>
		/// List-item entries collected by CheckBackupDirectory, one per flagged directory, each
		/// followed by a newline; ImportantNotices wraps them in an unordered list.
		/// </summary>
		string noticeBackupDirectoryList = "";
		bool noticeExchangeMailboxIncludeInBackup = false;

		/// <summary>
		/// Keys of global address entries per role, filled by DoGlobalEmailList, DoPrinters and
		/// DoNetSendList before any job is converted. DoJob assigns these same lists as
		/// notification recipients and checks their Count to decide whether a notification is added
		/// at all.
		/// </summary>
		EmailAddressKeysList reminderRecipients = new EmailAddressKeysList();
		EmailAddressKeysList reportRecipients = new EmailAddressKeysList();
		EmailAddressKeysList reportErrorRecipients = new EmailAddressKeysList();
		EmailAddressKeysList maintenanceRecipients = new EmailAddressKeysList();
		NetSendAddressKeysList netSendList = new NetSendAddressKeysList();
		PrinterAddressKeysList printersList = new PrinterAddressKeysList();

		/// <summary>
		/// Builds the activity tree shown to the user. Global steps use fixed string keys, and the
		/// jobs collection gets one atomic child per v3 job, keyed by KeyName and labelled with
		/// JobName. DoActivities and DoJobs look activities up by exactly these keys, so a key
		/// changed here must be changed there too. Each call replaces root with a fresh tree.
		/// </summary>
		public ActivityCollection MakeActivities()
		{
			root = new ActivityCollection("Root", lsMigrateV3SettingsToV4, true);

			root.AddActivityAtomic("-3", lsStopAndDisableBackupAssistV3Services);
			root.AddActivityAtomic("-2", lsStopBackupAssistV4Services);
			root.AddActivityAtomic("-1", lsStartMigrationServices);
			root.AddActivityAtomic("0", lsBackupUserIdentity);
			root.AddActivityAtomic("1", lsEmailServer);
			root.AddActivityAtomic("2", lsEmailAddresses);
			root.AddActivityAtomic("3", lsPrinterList);
			root.AddActivityAtomic("4", lsNetworkBroadcastList);
			root.AddActivityAtomic("5", lsMappedNetworkDrives);

			ActivityCollection jobs = root.AddActivityCollection("jobs", lsImportBackupJobs);
			foreach (WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupJob job in v3.Jobs)
			{
				jobs.AddActivityAtomic(job.KeyName, job.JobName);
			}

			root.AddActivityAtomic("9", lsStopMigrationServices);
			root.AddActivityAtomic("10", lsStartBackupAssistV4Services);
			root.AddActivityAtomic("11", lsRestartBackupAssistV4Services);

			return root;
		}

		/// <summary>
		/// Runs the steps in an order later steps depend on. The daemons are started before DoJob
		/// adds jobs through FlexibleBADaemonProxy and are killed only afterwards. Email, printer
		/// and net-send keys are collected before DoJob builds notifications from them, and mapped
		/// drives are registered before job paths are looked up by drive letter. An exception from
		/// a step without its own handler leaves root unended and propagates to the caller.
		/// </summary>
		public void DoActivities()
		{
			root.Start();

			ServicesDisableV3(root["-3"]);
			ServicesStopV4(root["-2"]);
			StartUpgradeServices(root["-1"]);
			DoBackupUserIdentity(root["0"]);
			DoMailServer(root["1"]);
			DoGlobalEmailList(root["2"]);
			DoPrinters(root["3"]);
			DoNetSendList(root["4"]);
			DoMappedDrivesList(root["5"]);
			DoJobs((ActivityCollection)root["jobs"]);
			StopUpgradeServices(root["9"]);
			ServicesStartV4(root["10"]);
			ServicesRestartV4(root["11"]);

			root.End(ActivityStatus.Complete);
		}

		/// <summary>
		/// Stops both v3 services and sets their startup type to Disabled, so they stay down after
		/// a restart. There is no try block here, so a failure ends the whole run before any
		/// settings are copied.
		/// </summary>
		private void ServicesDisableV3(Activity activity)
		{
			activity.Start();
			BAService.ServiceStop(BAServiceType.v3_RemoteControl, 30);
			BAService.ServiceStop(BAServiceType.v3_Emergency, 30);
			BAService.SetStartupType(BAServiceType.v3_RemoteControl, ServiceStartupType.Disabled);
			BAService.SetStartupType(BAServiceType.v3_Emergency, ServiceStartupType.Disabled);
			activity.End(ActivityStatus.Complete);
		}

		/// <summary>
		/// Stops the monitor service before migration. Any exception is recorded as a Warning on
		/// this step instead of ending the run.
		/// </summary>
		private void ServicesStopV4(Activity activity)
		{
			activity.Start();
			try
			{
				BAService.ServiceStop(BAServiceType.v4_BAMonitor, 30);
				activity.End(ActivityStatus.Complete);
			}
			catch
			{
				activity.End(ActivityStatus.Warning);
			}
		}

		/// <summary>
		/// Starts the monitor service and then waits 10,000 ms before marking the step complete.
		/// Any exception is written to the alternate event log under the UpgraderV4 name, and the
		/// step ends Failed instead of stopping the run.
		/// </summary>
		private void ServicesStartV4(Activity activity)
		{
			activity.Start();
			try
			{
				BAService.ServiceStart(BAServiceType.v4_BAMonitor, 60);
				Thread.Sleep(10000);
				activity.End(ActivityStatus.Complete);
			}
			catch (Exception e)
			{
				EventLog.AlternateLog("UpgraderV4", "ServicesStartV4: " + e.ToString());
				activity.End(ActivityStatus.Failed);
			}
		}

		/// <summary>
		/// Stops the monitor, pauses 10,000 ms and starts it again, directly after ServicesStartV4
		/// has run. Errors are logged as in ServicesStartV4 and mark only this step Failed.
		/// </summary>
		private void ServicesRestartV4(Activity activity)
		{
			activity.Start();
			try
			{
				BAService.ServiceStop(BAServiceType.v4_BAMonitor, 60);
				Thread.Sleep(10000);
				BAService.ServiceStart(BAServiceType.v4_BAMonitor, 60);
				activity.End(ActivityStatus.Complete);
			}
			catch (Exception exception)
			{
				EventLog.AlternateLog("UpgraderV4", "ServicesRetartV4: " + exception.ToString());
				activity.End(ActivityStatus.Failed);
			}
		}

		/// <summary>
		/// Creates the logging, settings and BA daemons inside this process and binds each proxy to
		/// its instance through a SpecificDaemonCommandInvoker. Proxy calls made later in this
		/// class, such as AddJob in DoJob, therefore reach these objects. The BA daemon runs in
		/// single-threaded mode.
		/// </summary>
		private void StartUpgradeServices(Activity activity)
		{
			activity.Start();
			loggingDaemon = StandardLoggingCommandDaemon.CreateInstance();
			StandardLoggingDaemonProxy.SetInstance(new SpecificDaemonCommandInvoker(loggingDaemon));
			settingsDaemon = SettingsCommandDaemon.CreateInstance();
			SettingsDaemonProxy.SetInstance(new SpecificDaemonCommandInvoker(settingsDaemon), false);
			baDaemon = BACommandDaemon.CreateInstance(BACommandDaemon.RunMode.SingleThreaded);
			FlexibleBADaemonProxy.SetInstance(new SpecificDaemonCommandInvoker(baDaemon), false);
			activity.End(ActivityStatus.Complete);
		}

		/// <summary>
		/// Kills the three daemons started by StartUpgradeServices. This must come after DoJobs,
		/// because job registration goes through the proxies bound to them.
		/// </summary>
		private void StopUpgradeServices(Activity activity)
		{
			activity.Start();
			loggingDaemon.Kill();
			settingsDaemon.Kill();
			baDaemon.Kill();
			activity.End(ActivityStatus.Complete);
		}

		/// <summary>
		/// Copies the account that backups run under. When v3 ran as the system account, user name,
		/// password and domain are all set to null; otherwise the three values come from the v3
		/// service settings. SaveSettings persists the preferences in both cases.
		/// </summary>
		private void DoBackupUserIdentity(Activity activity)
		{
			activity.Start();
			if (v3.General.RunAsSystem)
			{
				WelmeVio.Preferences.BasicPreferences.GetInstance().UserName = null;
				WelmeVio.Preferences.BasicPreferences.GetInstance().UserPassword = null;
				WelmeVio.Preferences.BasicPreferences.GetInstance().UserDomain = null;
			}
			else
			{
				WelmeVio.Preferences.BasicPreferences.GetInstance().UserName = v3.Service.BackupIdentityUsername;
				WelmeVio.Preferences.BasicPreferences.GetInstance().UserPassword = v3.Service.BackupIdentityPassword;
				WelmeVio.Preferences.BasicPreferences.GetInstance().UserDomain = v3.Service.BackupIdentityDomain;
			}
			WelmeVio.Preferences.BasicPreferences.GetInstance().SaveSettings();
			activity.End(ActivityStatus.Complete);
		}

		/// <summary>
		/// Starts from the saved mail server settings, so anything not assigned here keeps its
		/// saved value; when v3 mail was off, only Enabled changes. Credentials are copied only
		/// when v3 used server authentication, and otherwise both become empty strings.
		/// </summary>
		private void DoMailServer(Activity activity)
		{
			activity.Start();

			WelmeVio.Web.Mail.MailServer server = WelmeVio.Web.Mail.MailServer.CreateInstanceUsingSavedSettings();

			if (v3.Email.ActivateMail == true)
			{
				server.Enabled = true;
				server.ServerName = v3.Email.ServerName;
				server.ServerPort = v3.Email.ServerPort;
				server.Username = (v3.Email.ServerAuthentication ? v3.Email.Username : string.Empty);
				server.Password = (v3.Email.ServerAuthentication ? v3.Email.Password : string.Empty);
				// Maps the v3 interface to a connection type. IP and SMTPOrSocketsTwoway become
				// SMTPorESMTP when authentication is used and plain SMTP when it is not, and the
				// two sockets modes map one to one. Any other value leaves the loaded connection
				// type unchanged.
				switch (v3.Email.MailInterface)
				{
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.MailServerInterfaceEnum.IP:
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.MailServerInterfaceEnum.SMTPOrSocketsTwoway:
						if (v3.Email.ServerAuthentication == true)
							server.ConnectionType = WelmeVio.Web.Mail.ConnectionType.SMTPorESMTP;
						else
							server.ConnectionType = WelmeVio.Web.Mail.ConnectionType.SMTP;
						break;
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.MailServerInterfaceEnum.SMTPSockets:
						server.ConnectionType = WelmeVio.Web.Mail.ConnectionType.SocketsSend;
						break;
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.MailServerInterfaceEnum.SocketsTwoWay:
						server.ConnectionType = WelmeVio.Web.Mail.ConnectionType.SocketsTwoWay;
						break;
				}
				server.FromAddress.Name = v3.Email.OutgoingName;
				server.FromAddress.EmailAddress = v3.Email.OutgoingAddress;
			}
			else
			{
				server.Enabled = false;
			}
			server.SaveSettings();

			activity.End(ActivityStatus.Complete);
		}

		/// <summary>
		/// Pairs semicolon-separated display names with the addresses at the same position and
		/// builds one text-only mail address per name in the form name &lt;address&gt;, trimming
		/// each part. If either input is empty, the result is an empty array. For example, names
		/// "N1; N2" and addresses "e1;e2" give "N1 &lt;e1&gt;" and "N2 &lt;e2&gt;". The loop runs
		/// over the names, so the address list needs at least as many entries; extra addresses are
		/// ignored.
		/// </summary>
		private BA.GlobalSelections.Email.BAMailAddress[] BuildEmailList(string names, string emails)
		{
			if (names.Length == 0 || emails.Length == 0)
				return new BA.GlobalSelections.Email.BAMailAddress[0];

			string[] namesSplit = names.Split(';');
			string[] emailsSplit = emails.Split(';');
			ArrayList temp = new ArrayList();

			ArrayList mails = new ArrayList();
			for (int i = 0; i < namesSplit.Length; i++)
				temp.Add(namesSplit[i].Trim() + " <" + emailsSplit[i].Trim() + ">");
			foreach (string full in temp)
			{
				mails.Add(new WelmeVio.BA.GlobalSelections.Email.BAMailAddress(full, WelmeVio.Web.Mail.MailContentType.TextOnly));
			}

			return (WelmeVio.BA.GlobalSelections.Email.BAMailAddress[])mails.ToArray(typeof(WelmeVio.BA.GlobalSelections.Email.BAMailAddress));
		}

		/// <summary>
		/// Returns the key of the global entry equal to newAddr, and adds newAddr first if none
		/// matches. Because equal addresses reuse the existing key, an address used in several v3
		/// roles becomes one global entry that each role list refers to.
		/// </summary>
		private string AddToGlobalList(BA.GlobalSelections.Email.BAMailAddress newAddr)
		{
			BA.GlobalSelections.Email.GlobalEmailList list = BA.GlobalSelections.Email.GlobalEmailList.Instance;

			foreach (BA.GlobalSelections.Email.BAMailAddress addr in list.List)
				if (addr.Equals(newAddr))
					return addr.Key;

			list.Add(newAddr);
			return newAddr.Key;
		}

		/// <summary>
		/// Builds the four role lists (reminder, report, error report, maintenance) from the paired
		/// v3 name and address settings, deduplicating through AddToGlobalList. The global email
		/// list is saved once, after all four roles are processed.
		/// </summary>
		private void DoGlobalEmailList(Activity activity)
		{
			activity.Start();

			foreach (BA.GlobalSelections.Email.BAMailAddress addr in BuildEmailList(v3.Email.ReminderName, v3.Email.ReminderAddress))
			{
				this.reminderRecipients.Add(AddToGlobalList(addr));
			}
			foreach (BA.GlobalSelections.Email.BAMailAddress addr in BuildEmailList(v3.Email.ReportName, v3.Email.ReportAddress))
			{
				this.reportRecipients.Add(AddToGlobalList(addr));
			}
			foreach (BA.GlobalSelections.Email.BAMailAddress addr in BuildEmailList(v3.Email.ErrorReportName, v3.Email.ErrorReportAddress))
			{
				this.reportErrorRecipients.Add(AddToGlobalList(addr));
			}
			foreach (BA.GlobalSelections.Email.BAMailAddress addr in BuildEmailList(v3.Email.MaintenanceName, v3.Email.MaintenanceAddress))
			{
				this.maintenanceRecipients.Add(AddToGlobalList(addr));
			}

			WelmeVio.BA.GlobalSelections.Email.GlobalEmailList.Instance.SaveMe();

			activity.End(ActivityStatus.Complete);
		}

		/// <summary>
		/// Adds one net-send entry per semicolon-separated v3 broadcast target and keeps its key
		/// for DoJob. Entries are used as split, without trimming or a duplicate check, and the
		/// list is saved once at the end.
		/// </summary>
		private void DoNetSendList(Activity activity)
		{
			activity.Start();

			BA.GlobalSelections.NetSend.NetSendList list = BA.GlobalSelections.NetSend.NetSendList.Instance;
			foreach (string addr_string in v3.General.Broadcast.Split(';'))
			{
				BA.GlobalSelections.NetSend.BANetSendAddress netsend = new BA.GlobalSelections.NetSend.BANetSendAddress(addr_string);
				list.Add(netsend);
				this.netSendList.Add(netsend.Key);
			}
			list.SaveMe();

			activity.End(ActivityStatus.Complete);
		}

		/// <summary>
		/// Reads v3 mapped drives as a flat list of fields separated by either control character
		/// 0x01 or 0x02, taken in groups of four: drive letter, UNC path, user name, password.
		/// Integer division drops an incomplete trailing group, so 9 fields give 2 drives. A colon
		/// is appended to the letter, so "Z" becomes "Z:".
		/// </summary>
		private void DoMappedDrivesList(Activity activity)
		{
			activity.Start();

			string[] drives = v3.Service.MappedDrives.Split((char)0x01, (char)0x02);

			for (int i = 0; i < (drives.Length / 4); i++)
			{
				string driveLetter = drives[i * 4] + ":";
				string driveUNC = drives[(i * 4) + 1];
				string driveUsername = drives[(i * 4) + 2];
				string drivePassword = drives[(i * 4) + 3];

				WelmeVio.UserId.LogonUPD drive_upd;

				// A user name that is blank after trimming selects the LogonUPD(true) credentials.
				// Otherwise the stored user name and password are used with an empty domain.
				if (driveUsername.Trim().Length == 0)
					drive_upd = new WelmeVio.UserId.LogonUPD(true);
				else
					drive_upd = new WelmeVio.UserId.LogonUPD(driveUsername, drivePassword, string.Empty);

				WelmeVio.BA.GlobalSelections.NetworkPath path = new WelmeVio.BA.GlobalSelections.NetworkPath(driveUNC, driveLetter, drive_upd);
				WelmeVio.BA.GlobalSelections.GlobalSelections.Instance.AddNetworkPath(path);
			}

			activity.End(ActivityStatus.Complete);
		}

		/// <summary>
		/// Same pattern as DoNetSendList, but v3 printers are separated by the 0x01 control
		/// character. Each item becomes one global printer entry whose key is kept in printersList
		/// for report notifications, and the list is saved once at the end.
		/// </summary>
		private void DoPrinters(Activity activity)
		{
			activity.Start();

			BA.GlobalSelections.Printer.GlobalPrinterList list = BA.GlobalSelections.Printer.GlobalPrinterList.Instance;
			foreach (string printer_string in v3.General.Printers.Split((char)0x01))
			{
				BA.GlobalSelections.Printer.BAPrinterAddress printer = new BA.GlobalSelections.Printer.BAPrinterAddress(printer_string);
				list.Add(printer);
				this.printersList.Add(printer.Key);
			}
			list.SaveMe();

			activity.End(ActivityStatus.Complete);
		}

		/// <summary>
		/// Walks the same v3 job list MakeActivities used and brackets each DoJob call with that
		/// job's activity. An exception from DoJob leaves that job's activity started and skips the
		/// remaining jobs.
		/// </summary>
		private void DoJobs(ActivityCollection jobsAct)
		{
			jobsAct.Start();
			foreach (WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupJob v3job in v3.Jobs)
			{
				jobsAct[v3job.KeyName].Start();
				DoJob(v3job);
				jobsAct[v3job.KeyName].End(ActivityStatus.Complete);
			}
			jobsAct.End(ActivityStatus.Complete);
		}

		/// <summary>
		/// Flags a directory that lies under the v3 install directory, comparing prefixes
		/// case-insensitively. With an install directory of C:\Old, both c:\old\work and C:\OLD
		/// match. Each flagged directory is appended once as a list item, and the Contains check
		/// stops duplicates when several jobs share a directory.
		/// </summary>
		private void CheckBackupDirectory(string directory)
		{
			if (directory.ToLower().StartsWith(GetV3InstallDirectory().ToLower()) == true)
			{
				this.noticeBackupDirectoryMayBeDeleted = true;
				string noticeEntry = "<li>" + directory + "\n";
				if (this.noticeBackupDirectoryList.Contains(noticeEntry) == false)
					this.noticeBackupDirectoryList += noticeEntry;
			}
		}

		/// <summary>
		/// Converts one v3 job into a new NTBackup job and registers it, in an order that matters.
		/// The destination step runs first and sets v4job.Destination, which the reminder branch
		/// below inspects. Selections, engines, open-file options and notifications are all filled
		/// in before AddJob, and the Exmerge transients need the key AddJob returns. Any exception
		/// propagates to DoJobs.
		/// </summary>
		private void DoJob(WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupJob v3job)
		{
			BA.BackupJobs.BackupJob v4job = new BA.BackupJobs.BackupJob();
			BA.BackupEngines.NTBackup.NTBackupEngine engine = new BA.BackupEngines.NTBackup.NTBackupEngine();
			v4job.BackupEngine = engine;

			v4job.Name = v3job.JobName;
			v4job.Description = v3job.JobDescription;
			v4job.Suspended = v3job.Suspended;

			engine.TimeoutPeriod = v3job.Options.BackupTimeout;
			engine.AdditionalCommandlineParameters = v3job.Options.ExtraCommandLineParameters;
			engine.Verify = v3job.Options.Verify;

			// Only DVD, File and Tape destinations are handled here; for any other v3 value, no
			// destination step runs.
			switch (v3job.Options.Destination)
			{
				case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupDestinationEnum.DVD:
					DoDVD(v3job, v4job);
					break;
				case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupDestinationEnum.File:
					DoFile(v3job, v4job);
					break;
				case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupDestinationEnum.Tape:
					DoTape(v3job, v4job);
					break;
			}

			SetupSelections(v4job, v3job);

			// The embedded Exmerge engine is configured for every job, even one with no mailbox
			// settings. The SQL engine is configured only when v3 had SQL backup on.
			BA.BackupEngines.Exmerge.EmbeddedExmergeEngine exmergeEngine = GetEmbeddedExmergeEngine(engine);
			SetupEmbeddedExmergeEngine(exmergeEngine, v3job);

			if (v3job.SQL.DoSQLBackup)
			{
				BA.BackupEngines.MSSQL.EmbeddedMSSQLEngine sqlEngine = GetEmbeddedSQLEngine(engine);
				SetupEmbeddedSQLEngine(sqlEngine, v3job);
			}

			v4job.OpenFileOptions = new BA.BackupJobs.OpenFileSettings();
			v4job.OpenFileOptions.OFM = BA.BackupJobs.OpenFileManagerType.LocalDirectory;
			// Maps the v3 snapshot manager: LocalDirectory stays LocalDirectory, VolumeShadowCopy
			// becomes PermanentVSS, and any other value becomes Default. RetryOpenFiles can only
			// switch FileCopy on, never off.
			switch (v3job.Options.SnapshotManager)
			{
				case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.SnapshotManagerEnum.LocalDirectory:
					v4job.OpenFileOptions.OFM = BA.BackupJobs.OpenFileManagerType.LocalDirectory;
					break;
				case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.SnapshotManagerEnum.VolumeShadowCopy:
					v4job.OpenFileOptions.OFM = BA.BackupJobs.OpenFileManagerType.PermanentVSS;
					break;
				default:
					v4job.OpenFileOptions.OFM = BA.BackupJobs.OpenFileManagerType.Default;
					break;

			}
			if (v3job.Options.RetryOpenFiles == true)
				v4job.OpenFileOptions.FileCopy = true;
			v4job.OpenFileOptions.OpenFileWorkingDirectory = v3job.Options.OpenFileBackupPath;
			CheckBackupDirectory(v3job.Options.OpenFileBackupPath);

			// Reminders are migrated only for portable destinations, and each needs a non-empty
			// global recipient list. The email reminder takes both subject and message from the
			// destination's reminder defaults, while the net-send reminder uses the generic
			// reminder subject. For fixed destinations, any v3 reminder only raises the notice
			// flag.
			if (v4job.Destination is PortableDestination)
			{
				if (v3job.Notification.EmailReminder == true && this.reminderRecipients.Count > 0)
				{
					BA.Notifications.ReminderNotificationSettings settings = new WelmeVio.BA.Notifications.ReminderNotificationSettings();
					settings.Recipients = this.reminderRecipients;
					settings.Time = v3job.Notification.ReminderTime.TimeOfDay;
					settings.Subject = v4job.Destination.ReminderTextDefault.DefaultSubject;
					settings.Message = v4job.Destination.ReminderTextDefault.DefaultMessage;
					v4job.Notifications.AddNotification(settings);
				}
				if (v3job.Notification.NetSendReminder == true && this.netSendList.Count > 0)
				{
					BA.Notifications.ReminderNotificationSettings settings = new WelmeVio.BA.Notifications.ReminderNotificationSettings();
					settings.Recipients = this.netSendList;
					settings.Time = v3job.Notification.ReminderTime.TimeOfDay;
					settings.Subject = BA.Notifications.NotificationDefault.DefaultReminderSubject;
					settings.Message = v4job.Destination.ReminderTextDefault.DefaultMessage;
					v4job.Notifications.AddNotification(settings);
				}
			}
			else
			{
				if (v3job.Notification.EmailReminder == true || v3job.Notification.NetSendReminder == true)
				{
					this.noticeReminderMessagesForFixedDestination = true;
				}
			}
			// An email report produces up to two notifications: a full report to the report list
			// and an errors-only report to the error list. Each is added only when its list has
			// entries.
			if (v3job.Notification.EmailReport == true)
			{
				if (this.reportRecipients.Count > 0)
				{
					BA.Notifications.ReportNotificationSettings settings = new WelmeVio.BA.Notifications.ReportNotificationSettings();
					settings.Recipients = this.reportRecipients;
					settings.ErrorsOnly = false;
					settings.Subject = BA.Notifications.NotificationDefault.DefaultReportSubject;
					v4job.Notifications.AddNotification(settings);
				}
				if (this.reportErrorRecipients.Count > 0)
				{
					BA.Notifications.ReportNotificationSettings settings = new WelmeVio.BA.Notifications.ReportNotificationSettings();
					settings.Recipients = this.reportErrorRecipients;
					settings.ErrorsOnly = true;
					settings.Subject = BA.Notifications.NotificationDefault.DefaultReportSubject;
					v4job.Notifications.AddNotification(settings);
				}
			}
			// The printed report goes to printersList whatever that list holds, as a full report
			// with the default subject.
			if (v3job.Notification.PrintReport == true)
			{
				BA.Notifications.ReportNotificationSettings settings = new WelmeVio.BA.Notifications.ReportNotificationSettings();
				settings.Recipients = this.printersList;
				settings.ErrorsOnly = false;
				settings.Subject = BA.Notifications.NotificationDefault.DefaultReportSubject;
				v4job.Notifications.AddNotification(settings);
			}
			// Maintenance messages keep the v3 subject and text, but their schedule is not carried
			// over, so the manual-scheduling notice is raised.
			if (v3job.Notification.EmailMaintenance == true && this.maintenanceRecipients.Count > 0)
			{
				BA.Notifications.MaintenanceNotificationSettings settings = new WelmeVio.BA.Notifications.MaintenanceNotificationSettings();
				settings.Recipients = this.maintenanceRecipients;
				settings.Message = v3job.Notification.MaintenanceMessage;
				settings.Subject = v3job.Notification.MaintenanceSubject;
				v4job.Notifications.AddNotification(settings);

				this.manualMaintenanceScheduling = true;
			}

			// v3 pre- and post-backup scripts sit in the v3 install directory as
			// Prebackup-KeyName.bat and Postbackup-KeyName.bat. Only a file with length above zero
			// counts. Its content is not imported, so the manual scripts notice is raised instead.
			string v3install = GetV3InstallDirectory();
			if (File.Exists(Path.Combine(v3install, "Prebackup-" + v3job.KeyName + ".bat")))
			{
				FileInfo finfo = new FileInfo(Path.Combine(v3install, "Prebackup-" + v3job.KeyName + ".bat"));
				if (finfo.Length > 0)
					this.manualScripts = true;
			}
			if (File.Exists(Path.Combine(v3install, "Postbackup-" + v3job.KeyName + ".bat")))
			{
				FileInfo finfo = new FileInfo(Path.Combine(v3install, "Postbackup-" + v3job.KeyName + ".bat"));
				if (finfo.Length > 0)
					this.manualScripts = true;
			}

			// AddJob registers the job through the daemon proxy and returns its key. The Exmerge
			// transients record is created for that key, its last manual export date is set to
			// now, and it is saved.
			string v4jobKey = FlexibleBADaemonProxy.Instance.Jobs.AddJob(v4job);

			WelmeVio.BA.BackupEngines.Exmerge.ExmergeJobTransients xmergeTransients = new WelmeVio.BA.BackupEngines.Exmerge.ExmergeJobTransients(v4jobKey);
			xmergeTransients.LastManualExportDate = WelmeVio.DateTimeEx.Now;
			xmergeTransients.Save();

			// Any v3 scheme ID containing "custom", in any letter case, raises the custom-scheme
			// notice. GetAppropriateBackupScheme separately maps such IDs to the basic scheme.
			if (v3job.SchemeProgID.ToLower().Contains("custom") == true)
			{
				this.manualCustomScheme = true;
			}
		}

		/// <summary>
		/// Builds server info for the v3 ExchangeServer value, retrying while the user answers OK.
		/// An exception from the constructor is swallowed and replaced by the prompt. Any answer
		/// other than OK returns a ServerInfo with ServerType.Unknown and empty strings beside the
		/// server and domain controller names. The call blocks on a modal dialog, and
		/// SetupSelections and SetupEmbeddedExmergeEngine each call it, so one job can prompt more
		/// than once for the same server.
		/// </summary>
		private WelmeVio.SupportedApplications.ServerInfo MakeServerInfo(string exchangeServer, string domainController)
		{
			while (true)
			{
				try
				{
					return new WelmeVio.SupportedApplications.ServerInfo(exchangeServer, domainController, new WelmeVio.UserId.LogonUPD(true));
				}
				catch (Exception)
				{

				}
				DialogResult result = MessageBox.Show(string.Format(lsWeWereUnableToConnectToYourExchangeServerPleaseV,
					exchangeServer), lsCannotContactExchangeServer, MessageBoxButtons.OKCancel);
				if (result != DialogResult.OK)
				{
					return new WelmeVio.SupportedApplications.ServerInfo(exchangeServer, WelmeVio.SupportedApplications.ServerType.Unknown, string.Empty, string.Empty, domainController, string.Empty);
				}
			}
		}

		/// <summary>
		/// Fills the NTBackup selections of v4job from three v3 sources: information stores, the
		/// file exclusion string and the selection file. System state is copied directly.
		/// </summary>
		private void SetupSelections(BA.BackupJobs.BackupJob v4job, WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupJob v3job)
		{
			BA.BackupEngines.NTBackup.NTBackupSelectionsCollection selections = v4job.Selections as BA.BackupEngines.NTBackup.NTBackupSelectionsCollection;

			ArrayList isList = new ArrayList();

			// When stores are listed, each semicolon-separated store becomes a storage selection
			// under one active server selection. An entry containing a backslash is cut at the
			// first backslash and raises the mailbox store notice. isList keeps duplicates out, so
			// "SG1\A;SG1\B" yields one storage, "SG1". With no stores but mailbox backup on, an
			// inactive server selection is still added.
			if (v3job.Options.ExchangeServer.Trim().Length > 0)
			{
				if (v3job.Options.ExchangeInformationStores.Trim().Length > 0)
				{
					WelmeVio.SupportedApplications.ServerInfo exchInfo = this.MakeServerInfo(v3job.Options.ExchangeServer, v3job.Options.ExchangeDomainController);
					BA.BackupSelections.ExchangeServerSelection server = new BA.BackupSelections.ExchangeServerSelection(exchInfo, new WelmeVio.UserId.LogonUPD(true));

					string exchangeSelections = v3job.Options.ExchangeInformationStores;
					foreach (string isString in exchangeSelections.Split(';'))
					{
						string isStringToUse = isString;
						if (isString.Contains("\\") == true)
						{
							this.cannotDoMailboxStore = true;
							isStringToUse = isString.Substring(0, isString.IndexOf('\\'));
						}
						if (isList.Contains(isStringToUse) == false)
						{
							BA.BackupSelections.ExchangeStorageSelection storage = new BA.BackupSelections.ExchangeStorageSelection(isStringToUse, new WelmeVio.UserId.LogonUPD(true));
							server.Add(storage);
							isList.Add(isStringToUse);
						}
					}

					server.IsActive = true;
					selections.ExchangeSelections.AddSelection(server);
				}
				else if (v3job.Options.ExchangeMailboxBackup == true)
				{
					WelmeVio.SupportedApplications.ServerInfo exchInfo = this.MakeServerInfo(v3job.Options.ExchangeServer, v3job.Options.ExchangeDomainController);
					BA.BackupSelections.ExchangeServerSelection server = new BA.BackupSelections.ExchangeServerSelection(exchInfo, new WelmeVio.UserId.LogonUPD(true));
					server.IsActive = false;
					selections.ExchangeSelections.AddSelection(server);
				}
			}

			// Exclusions are separated by the 0x01 control character. A "/s" found after the first
			// character marks the entry recursive and is then removed. The rest is split at the
			// last backslash into a folder, which keeps the backslash, and a file pattern. For
			// example, "C:\Temp\*.tmp /s" gives folder C:\Temp\, pattern *.tmp, recursive. Without
			// any backslash, the folder is empty and the whole entry is the pattern.
			if (v3job.Options.FilesToExclude.Trim().Length > 0)
			{
				foreach (string fileExclusionString in v3job.Options.FilesToExclude.Trim().Split((char)0x01))
				{
					string fileExclusionMaybeRecursive = fileExclusionString;
					bool recursive = false;
					if (fileExclusionMaybeRecursive.IndexOf("/s") > 0)
						recursive = true;

					fileExclusionMaybeRecursive = fileExclusionMaybeRecursive.Replace("/s", "").Trim();
					int indexLastBackSlash = fileExclusionMaybeRecursive.LastIndexOf('\\');
					string fileExclusionPath = fileExclusionMaybeRecursive.Substring(indexLastBackSlash + 1);
					string fileExclusionFolder = fileExclusionMaybeRecursive.Substring(0, indexLastBackSlash + 1);
					BA.BackupSelections.FileExclusionSelection file_exclusion = new BA.BackupSelections.FileExclusionSelection(fileExclusionPath, fileExclusionFolder, recursive);
					selections.FileExclusionSelections.AddSelection(file_exclusion);
				}
			}

			selections.SystemSelections.SystemState = v3job.Options.SystemState;

			FileStream fs = null;
			try
			{
				// The selection file is read as UTF-16 (Encoding.Unicode). Any exception stops
				// reading. Selections added before it are kept, and the user sees one message.
				// The file is closed either way.
				fs = new FileStream(v3job.Options.SelectionFile, FileMode.Open, FileAccess.Read);
				StreamReader sr = new StreamReader(fs, System.Text.Encoding.Unicode);

				string line;
				while ((line = sr.ReadLine()) != null)
				{
					if (line.Trim().Length > 0)
					{
						// A line containing "/Exclude" after its first character becomes an
						// exclusion. The marker is removed and the line trimmed before any path
						// handling.
						string selection = line;
						bool selexcluded = false;

						if (selection.IndexOf("/Exclude") > 0)
							selexcluded = true;

						selection = selection.Replace("/Exclude", "").Trim();

						BA.IO.DirectoryPicker.DPTreeView.PathInfo pathinfo;
						// UNC selections are stored relative to their network path. With
						// \\srv\share known, \\srv\share\docs\ becomes \docs\ under that path's
						// key.
						if (selection.StartsWith("\\\\") == true)
						{
							BA.GlobalSelections.NetworkPath path = GetNetworkPath(selection);
							string updatedSelection = selection.Substring(path.UNCPath.Length);
							pathinfo = new WelmeVio.BA.IO.DirectoryPicker.DPTreeView.PathInfo(updatedSelection, path.Key);
						}
						else
						{
							// See if it's a mapped drive.
							BA.GlobalSelections.NetworkPath path = this.GetKnownNetworkPath(selection);
							if (path != null)
							{
								string updatedSelection = selection.Substring(path.DriveLetter.Length);
								pathinfo = new WelmeVio.BA.IO.DirectoryPicker.DPTreeView.PathInfo(updatedSelection, path.Key);
							}
							else
							{
								pathinfo = new WelmeVio.BA.IO.DirectoryPicker.DPTreeView.PathInfo(selection); 
							}
						}

						// recursive is true only when the selection ends with a backslash, so
						// C:\Data\ is recursive and C:\Data\a.txt is not.
						bool recursive = selection.EndsWith("\\");
						BA.BackupSelections.FileSelection file_selection = new BA.BackupSelections.FileSelection(pathinfo, !selexcluded, recursive);
						selections.FileSelections.AddSelection(file_selection);
					}
				}
			}
			catch (Exception exception)
			{
				MessageBox.Show(lsAnErrorOccurredWhileImportingFileSelectionsSomeO + exception.Message);
			}
			finally
			{
				if (fs != null)
					fs.Close();
			}
		}

		/// <summary>
		/// Returns the first global network path whose drive letter is non-empty and prefixes the
		/// selection, or null if none does. StartsWith is case-sensitive here, so z:\data does not
		/// match a path with letter Z:.
		/// </summary>
		private BA.GlobalSelections.NetworkPath GetKnownNetworkPath(string selection)
		{
			foreach (BA.GlobalSelections.NetworkPath path in BA.GlobalSelections.GlobalSelections.GlobalNetworkPathList)
			{
				if (path.DriveLetter.Length > 0 && selection.StartsWith(path.DriveLetter))
				{
					return path;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the known network path whose share holds the UNC selection. If none does, it
		/// registers the share root as a new global network path.
		/// </summary>
		private BA.GlobalSelections.NetworkPath GetNetworkPath(string selection)
		{
			// The appended backslash keeps \\srv\share2\x from matching a known path \\srv\share.
			foreach (BA.GlobalSelections.NetworkPath tempPath in BA.GlobalSelections.GlobalSelections.GlobalNetworkPathList)
			{
				if (selection.StartsWith(tempPath.UNCPath + "\\"))
				{
					return tempPath;
				}
			}

			// No known path covers this share, so its root share is registered as a new global
			// path with LogonUPD(true) credentials.
			BA.GlobalSelections.NetworkPath path = new WelmeVio.BA.GlobalSelections.NetworkPath(WelmeVio.IO.PathHandler.GetRootUNCShare(selection), new WelmeVio.UserId.LogonUPD(true));
			BA.GlobalSelections.GlobalSelections.Instance.AddNetworkPath(path);
			return path;
		}

		/// <summary>
		/// All v3 SQL jobs share one destination, the first job's working directory. If any other
		/// job used a different directory, the unsupported-feature flag is raised; for example,
		/// D:\SQL and E:\SQL give destination D:\SQL plus the notice. Jobs[0] is read directly, so
		/// at least one SQL job is expected.
		/// </summary>
		private void SetupEmbeddedSQLEngine(BA.BackupEngines.MSSQL.EmbeddedMSSQLEngine sqlEngine, WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupJob v3job)
		{
			string sqlBackupDir = v3job.SQL.Jobs[0].WorkingDirectory;
			this.CheckBackupDirectory(sqlBackupDir);

			foreach (WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupJobSQLJob sqlJob in v3job.SQL.Jobs)
			{
				if (sqlJob.WorkingDirectory != sqlBackupDir)
					this.cannotDoSQLBackupDirectory = true;
			}

			BA.BackupDestinations.Fixed.SQL.SQLDirectory sqlDestination = sqlEngine.Destination as BA.BackupDestinations.Fixed.SQL.SQLDirectory;
			sqlDestination.DestinationPath = sqlBackupDir;

			BA.BackupSchemes.Fixed.SQL.EmbeddedSQL sqlScheme = sqlEngine.Scheme as BA.BackupSchemes.Fixed.SQL.EmbeddedSQL;
			sqlScheme.Cache.Type = BA.BackupDestinations.BackupCacheType.UseDestinationDirectory;

			BA.BackupEngines.MSSQL.MSSQLEngineSelectionsCollection sqlSelections = sqlEngine.Selections as BA.BackupEngines.MSSQL.MSSQLEngineSelectionsCollection;
			BA.BackupSelections.SQLServerSelections sqlRootSelection = sqlSelections.SQLSelections;
			// Each v3 SQL job becomes a server selection that uses SQL authentication with its
			// stored user name and password. It includes only the semicolon-separated databases
			// listed for that job, not all databases.
			foreach (WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupJobSQLJob sqlJob in v3job.SQL.Jobs)
			{
				BA.BackupSelections.SQLServerSelection serverSelection = new BA.BackupSelections.MSSQLServerSelection();

				serverSelection.UseIntegratedAuthentication = false;
				serverSelection.UserName = sqlJob.UserName;
				serverSelection.Password = sqlJob.Password;
				serverSelection.InstanceName = sqlJob.ServerName;
				serverSelection.IsAllDatabases = false;
				serverSelection.IncludeDatabases = sqlJob.Databases.Split(';');

				sqlRootSelection.AddSelection(serverSelection);
			}
		}

		/// <summary>
		/// With v3 mailbox backup on, this sets the mailbox destination path and grouping and adds
		/// an active mailbox selection. That selection takes the v3 selection type and the
		/// "!"-separated mailbox names, trimmed, with blanks skipped. Without mailbox backup but
		/// with a server and stores, an inactive selection is added instead. Unmapped enum values
		/// leave the existing grouping or type.
		/// </summary>
		private void SetupEmbeddedExmergeEngine(BA.BackupEngines.Exmerge.EmbeddedExmergeEngine exmergeEngine, WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupJob v3job)
		{
			BA.BackupEngines.Exmerge.ExmergeEngineSelectionsCollection exmergeSelections = exmergeEngine.Selections as BA.BackupEngines.Exmerge.ExmergeEngineSelectionsCollection;

			if (v3job.Options.ExchangeMailboxBackup == true)
			{
				BA.BackupDestinations.Fixed.Exmerge.ExchangeMailboxDirectory webexmergeDestination = exmergeEngine.Destination as BA.BackupDestinations.Fixed.Exmerge.ExchangeMailboxDirectory;
				webexmergeDestination.DestinationPath = v3job.Options.ExchangeBackupPath;
				this.CheckBackupDirectory(v3job.Options.ExchangeBackupPath);

				switch (v3job.Options.ExchangeMailboxGroupingMethod)
				{
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.MailboxGroupingMethodEnum.IndividualMailbox:
						webexmergeDestination.GroupingMethod = BA.BackupDestinations.Fixed.Exmerge.GroupingMethod.IndividualMailboxes;
						break;
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.MailboxGroupingMethodEnum.SameDomain:
						webexmergeDestination.GroupingMethod = BA.BackupDestinations.Fixed.Exmerge.GroupingMethod.MailboxesByDomain;
						break;
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.MailboxGroupingMethodEnum.SingleFile:
						webexmergeDestination.GroupingMethod = BA.BackupDestinations.Fixed.Exmerge.GroupingMethod.SingleFile;
						break;
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.MailboxGroupingMethodEnum.SingleSubdirectory:
						webexmergeDestination.GroupingMethod = BA.BackupDestinations.Fixed.Exmerge.GroupingMethod.SingleDirectory;
						break;
				}

				WelmeVio.SupportedApplications.ServerInfo exchInfo = this.MakeServerInfo(v3job.Options.ExchangeServer, v3job.Options.ExchangeDomainController);
				BA.BackupSelections.ExchangeMailboxSelection exmergeSelection = new BA.BackupSelections.ExchangeMailboxSelection(new BA.IO.ExchangePicker.Helpers.ExchangeServer(exchInfo, new WelmeVio.UserId.LogonUPD(true)));
				exmergeSelection.IsActive = true;
				switch (v3job.Options.ExchangeMailboxSelection)
				{
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.MailboxSelectionEnum.AllMailboxes:
						exmergeSelection.SelectionType = BA.BackupSelections.ExchangeMailboxSelection.MailboxSelectionType.AllMailboxes;
						break;
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.MailboxSelectionEnum.IncludeMailboxesSelected:
						exmergeSelection.SelectionType = BA.BackupSelections.ExchangeMailboxSelection.MailboxSelectionType.IncludeMailboxesSelected;
						break;
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.MailboxSelectionEnum.IncludeMailboxesNotSelected:
						exmergeSelection.SelectionType = BA.BackupSelections.ExchangeMailboxSelection.MailboxSelectionType.IncludeMailboxesNotSelected;
						break;
				}
				foreach (string mailbox in v3job.Options.ExchangeMailboxes.Split('!'))
				{
					if (mailbox.Trim().Length > 0)
					{
						exmergeSelection.AddMailbox(mailbox.Trim());
					}
				}

				exmergeSelections.ExchangeMailboxSelections.AddSelection(exmergeSelection);
			}
			else if ( v3job.Options.ExchangeServer.Trim().Length > 0 && v3job.Options.ExchangeInformationStores.Trim().Length > 0 )
			{
				WelmeVio.SupportedApplications.ServerInfo exchInfo = this.MakeServerInfo(v3job.Options.ExchangeServer, v3job.Options.ExchangeDomainController);
				BA.BackupSelections.ExchangeMailboxSelection exmergeSelection = new BA.BackupSelections.ExchangeMailboxSelection(new BA.IO.ExchangePicker.Helpers.ExchangeServer(exchInfo, new WelmeVio.UserId.LogonUPD(true)));
				exmergeSelection.IsActive = false;
				exmergeSelections.ExchangeMailboxSelections.AddSelection(exmergeSelection);
			}

			// This notice depends only on the v3 include flag, whether or not mailbox backup was
			// on.
			if (v3job.Options.ExchangeMailboxIncludeInBackup == false)
			{
				this.noticeExchangeMailboxIncludeInBackup = true;
			}
		}

		/// <summary>
		/// Returns the first embedded engine of the Exmerge type. It throws ApplicationException if
		/// the NTBackup engine has none, which aborts the current job's conversion.
		/// </summary>
		private BA.BackupEngines.Exmerge.EmbeddedExmergeEngine GetEmbeddedExmergeEngine(BA.BackupEngines.NTBackup.NTBackupEngine ntbackupEngine)
		{
			foreach (BA.BackupEngines.IEmbeddedEngine engine in ntbackupEngine.EmbeddedEngines)
			{
				if (engine is BA.BackupEngines.Exmerge.EmbeddedExmergeEngine)
				{
					return engine as BA.BackupEngines.Exmerge.EmbeddedExmergeEngine;
				}
			}

			throw new ApplicationException("No Embedded Exmerge Engine");
		}

		/// <summary>
		/// Same search as GetEmbeddedExmergeEngine, for the embedded SQL engine.
		/// </summary>
		private BA.BackupEngines.MSSQL.EmbeddedMSSQLEngine GetEmbeddedSQLEngine(BA.BackupEngines.NTBackup.NTBackupEngine ntbackupEngine)
		{
			foreach (BA.BackupEngines.IEmbeddedEngine engine in ntbackupEngine.EmbeddedEngines)
			{
				if (engine is BA.BackupEngines.MSSQL.EmbeddedMSSQLEngine)
				{
					return engine as BA.BackupEngines.MSSQL.EmbeddedMSSQLEngine;
				}
			}

			throw new ApplicationException("No Embedded SQL Engine");
		}

		/// <summary>
		/// Configures the optical destination for a v3 DVD job; the loop keeps the last optical
		/// destination it finds. The burner is matched by the first character of the v3 drive
		/// setting, ignoring case. When no drive matches, letter, description and speed keep their
		/// current values.
		/// </summary>
		private void DoDVD(WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupJob v3job, BA.BackupJobs.BackupJob v4job)
		{
			BA.BackupDestinations.Portable.OpticalDriveForFile dvd = null;

			foreach (BA.BackupDestinations.BackupDestination destination in v4job.BackupEngine.GetDestinations())
			{
				if (destination is BA.BackupDestinations.Portable.OpticalDriveForFile)
				{
					dvd = destination as BA.BackupDestinations.Portable.OpticalDriveForFile;
				}
			}
			if (dvd == null)
				throw new ApplicationException("NTBackup Engine does not support optical drive!");

			WelmeVio.Burner.DriveDetails[] drivelist = WelmeVio.Burner.DriveDetails.GetDrives();
			foreach (WelmeVio.Burner.DriveDetails drive in drivelist)
			{
				if (char.ToUpper(drive.Letter) == char.ToUpper(v3job.Options.DVD.BurnerDrive[0]))
				{
					dvd.DriveLetter = drive.Letter;
					dvd.DriveDescription = drive.Description;
					// Picks the middle entry of the speed list: 5 speeds give index 2, and 4
					// speeds also give index 2, the upper of the two middle entries.
					int i = drive.BurnSpeeds.Length / 2; // middle
					dvd.WriteSpeed = drive.BurnSpeeds[i].KBperSec;
					dvd.WriteSpeedDescription = "Default speed";
				}
			}

			dvd.HasLocalCache = true;
			dvd.LocalCache.Directory = v3job.Options.DVD.WorkingDirectory;
			CheckBackupDirectory(v3job.Options.DVD.WorkingDirectory);
			// Cache retention follows the v3 delete setting. AfterDays keeps the given number of
			// days, AfterNumberOfBackups always keeps 1 backup, and AfterSpaceAvailable keeps a
			// free-space minimum. With deletion off, the cache uses the existing directory.
			if (v3job.Options.DVD.FileDirectoryDelete == true)
			{
				switch (v3job.Options.DVD.FileDirectoryDeleteMethod)
				{
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterDays:
						dvd.LocalCache.Type = BA.BackupDestinations.BackupCacheType.DateRange;
						dvd.LocalCache.NumberOfDaysToKeep = v3job.Options.DVD.FileDirectoryDeleteAge;
						break;
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterNumberOfBackups:
						dvd.LocalCache.Type = BA.BackupDestinations.BackupCacheType.NumberOfBackups;
						dvd.LocalCache.NumberOfBackupsToKeep = 1;
						break;
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterSpaceAvailable:
						dvd.LocalCache.Type = BA.BackupDestinations.BackupCacheType.HardDiskSpaceRemaining;
						// The v3 minimum free space is scaled by 1,048,576. For example, 500 gives
						// 524,288,000.
						dvd.LocalCache.SpaceLeftOnDisk = 1024 * 1024 * v3job.Options.DVD.FileDirectoryDeleteMinimumSpace;
						break;
				}
			}
			else
				dvd.LocalCache.Type = BA.BackupDestinations.BackupCacheType.UseExistingDirectory;

			// The destination's first scheme is used as a daily scheme. Days are indexed Sunday
			// first: Monday to Friday are always on, and the weekend follows the v3 include flags.
			// Time and days are set before CreateDefaultSchedule is called.
			BA.BackupSchemes.SchOptDailySchedule schedule;
			{
				BA.BackupSchemes.DailyBackupScheme destinationScheme = dvd.GetBackupSchemes()[0] as BA.BackupSchemes.DailyBackupScheme;
				schedule = destinationScheme.Schedule;

				schedule.BackupTime = v3job.BackupTime.TimeOfDay;
				schedule.BackupDays = new bool[] { 
										v3job.IncludeSundays, 
										true, 
										true, 
										true, 
										true, 
										true, 
										v3job.IncludeSaturdays };

				destinationScheme.CreateDefaultSchedule();
				dvd.BackupScheme = destinationScheme;

				dvd.MediaCheckOptions.ManageMedia = false;
				v4job.Destination = dvd;

				this.noticeDVDScheme = true;
			}

			// Compression is mapped field by field. The file format enum is set, any v3 method
			// other than "7z" raises the compression notice, and a non-empty v3 password turns on
			// encryption. The levels Best, Normal and Quick map one to one.
			if (v3job.Options.DVD.FileCompress == true)
			{
				BA.BackupEngines.NTBackup.NTBackupEngine ntEngine = v4job.BackupEngine as BA.BackupEngines.NTBackup.NTBackupEngine;
				ntEngine.CompressionOptions.UseCompression = true;
				ntEngine.CompressionOptions.FileFormat = BA.BackupEngines.NTBackup.CompressionFileFormatEnum.ZIP;
				if (v3job.Options.DVD.FileCompressMethod != "7z")
				{
					this.noticeCompressionIs7z = true;
				}
				if (v3job.Options.DVD.FileCompressP.Length > 0)
				{
					ntEngine.CompressionOptions.Encrypt = true;
					ntEngine.CompressionOptions.Password = v3job.Options.DVD.FileCompressP;
				}
				switch (v3job.Options.DVD.FileCompressLevel)
				{
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileCompressLevelEnum.Best:
						ntEngine.CompressionOptions.CompressionLevel = BA.BackupEngines.NTBackup.CompressionLevelEnum.BestCompression;
						break;
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileCompressLevelEnum.Normal:
						ntEngine.CompressionOptions.CompressionLevel = BA.BackupEngines.NTBackup.CompressionLevelEnum.NormalCompression;
						break;
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileCompressLevelEnum.Quick:
						ntEngine.CompressionOptions.CompressionLevel = BA.BackupEngines.NTBackup.CompressionLevelEnum.FastCompression;
						break;
				}
			}
		}

		/// <summary>
		/// Converts a v3 backup-to-file job into either a NAS or a local directory destination,
		/// depending on whether the path, after any drive rewrite, is UNC. The final path is
		/// checked against the v3 install directory in both cases.
		/// </summary>
		private void DoFile(WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupJob v3job, BA.BackupJobs.BackupJob v4job)
		{
			string file = v3job.Options.File.File;
			// A local path on a mapped drive is rewritten to UNC by replacing its first three
			// characters. With Z: mapped to \\srv\share, Z:\backup\a.bkf becomes
			// \\srv\share\backup\a.bkf.
			if (file.StartsWith(@"\\") == false)
			{
				BA.GlobalSelections.NetworkPath path = this.GetKnownNetworkPath(file);
				if (path != null)
				{
					file = Path.Combine(path.UNCPath, file.Substring(3));
				}
			}

			if (file.StartsWith(@"\\"))
			{
				BA.BackupDestinations.Fixed.NASForFile nasdestination = null;

				foreach (BA.BackupDestinations.BackupDestination destination in v4job.BackupEngine.GetDestinations())
				{
					if (destination is BA.BackupDestinations.Fixed.NASForFile)
					{
						nasdestination = destination as BA.BackupDestinations.Fixed.NASForFile;
					}
				}

				if (nasdestination == null)
					throw new ApplicationException("NTBackup Engine does not support NAS!");

				// The two leading backslashes are dropped, and for a specified file name the file
				// part is removed as well. The rest is split at the first backslash into server
				// and relative path, so srv\share\backup gives server srv and path \share\backup.
				// The split needs at least one backslash after the server name.
				string directory = file.Substring(2);
				if (v3job.Options.File.FileNamingMethod == WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileNamingMethodEnum.SpecifiedName)
				{
					directory = WelmeVio.IO.PathHandler.GetDirectoryPathFromFilePath(directory);
				}
				string[] split = directory.Split(new char[] { '\\' }, 2);

				nasdestination.ServerName = split[0];
				nasdestination.RelativePath = @"\" + split[1];

				switch (v3job.Options.File.FileNamingMethod)
				{
					// Date naming uses year, month and day placeholders in the file name.
					// Retention applies only when v3 deletion was on; otherwise the existing
					// directory is used.
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileNamingMethodEnum.TodaysDate:
						{
							BA.BackupSchemes.Fixed.FixedMostRecentFull nasscheme = GetMostRecentFullScheme(nasdestination.GetBackupSchemes());
							nasscheme.BackupFilename = @"%YEAR%-%MONTH%-%DAY%.bkf";
							BA.BackupDestinations.BackupCache nascache = nasscheme.GetBackupCache();
							if (v3job.Options.File.FileDirectoryDelete == true)
							{
								switch (v3job.Options.File.FileDirectoryDeleteMethod)
								{
									case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterDays:
										nascache.Type = BA.BackupDestinations.BackupCacheType.DateRange;
										nascache.NumberOfDaysToKeep = v3job.Options.File.FileDirectoryDeleteAge;
										break;
									case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterNumberOfBackups:
										nascache.Type = BA.BackupDestinations.BackupCacheType.NumberOfBackups;
										nascache.NumberOfBackupsToKeep = 1;
										break;
									case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterSpaceAvailable:
										nascache.Type = BA.BackupDestinations.BackupCacheType.HardDiskSpaceRemaining;
										nascache.SpaceLeftOnDisk = 1024 * 1024 * v3job.Options.File.FileDirectoryDeleteMinimumSpace;
										break;
								}
							}
							else
								nascache.Type = BA.BackupDestinations.BackupCacheType.UseExistingDirectory;

							nasscheme.Schedule.BackupTime = v3job.BackupTime.TimeOfDay;
							nasscheme.Schedule.BackupDays = new bool[] { 
										v3job.IncludeSundays, 
										true, 
										true, 
										true, 
										true, 
										true, 
										v3job.IncludeSaturdays };

							nasscheme.CreateDefaultSchedule();
							nasdestination.BackupScheme = nasscheme;
						}
						break;
					// A specified name keeps the v3 file name and sets the cache directory to the
					// file's folder. Unlike the date case, the v3 delete method is applied without
					// checking FileDirectoryDelete, and an unlisted method leaves the cache type
					// unchanged.
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileNamingMethodEnum.SpecifiedName:
						{
							BA.BackupSchemes.Fixed.FixedMostRecentFull nasscheme = GetMostRecentFullScheme(nasdestination.GetBackupSchemes());
							nasscheme.BackupFilename = WelmeVio.IO.PathHandler.GetFileNameFromFullPath(file);
							BA.BackupDestinations.BackupCache nascache = nasscheme.GetBackupCache();
							nascache.Directory = WelmeVio.IO.PathHandler.GetDirectoryPathFromFilePath(file);
							switch (v3job.Options.File.FileDirectoryDeleteMethod)
							{
								case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterDays:
									nascache.Type = BA.BackupDestinations.BackupCacheType.DateRange;
									nascache.NumberOfDaysToKeep = v3job.Options.File.FileDirectoryDeleteAge;
									break;
								case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterNumberOfBackups:
									nascache.Type = BA.BackupDestinations.BackupCacheType.NumberOfBackups;
									nascache.NumberOfBackupsToKeep = 1;
									break;
								case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterSpaceAvailable:
									nascache.Type = BA.BackupDestinations.BackupCacheType.HardDiskSpaceRemaining;
									nascache.SpaceLeftOnDisk = 1024 * 1024 * v3job.Options.File.FileDirectoryDeleteMinimumSpace;
									break;
							}

							nasscheme.Schedule.BackupTime = v3job.BackupTime.TimeOfDay;
							nasscheme.Schedule.BackupDays = new bool[] { 
										v3job.IncludeSundays, 
										true, 
										true, 
										true, 
										true, 
										true, 
										v3job.IncludeSaturdays };
							nasscheme.CreateDefaultSchedule();
							nasdestination.BackupScheme = nasscheme;
						}
						break;
					// Weekly naming uses the same scheme selection as tape jobs, including the v3
					// scheme ID lookup.
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileNamingMethodEnum.WeeklyScheme:
						nasdestination.BackupScheme = this.GetAppropriateBackupScheme(nasdestination.GetBackupSchemes(), v3job);
						break;
				}

				v4job.Destination = nasdestination;

				if (v3job.Options.File.FileCompress == true)
				{
					BA.BackupEngines.NTBackup.NTBackupEngine ntEngine = v4job.BackupEngine as BA.BackupEngines.NTBackup.NTBackupEngine;
					ntEngine.CompressionOptions.UseCompression = true;
					ntEngine.CompressionOptions.FileFormat = BA.BackupEngines.NTBackup.CompressionFileFormatEnum.ZIP;
					if (v3job.Options.File.FileCompressMethod != "7z")
					{
						this.noticeCompressionIs7z = true;
					}
					if (v3job.Options.File.FileCompressP.Length > 0)
					{
						ntEngine.CompressionOptions.Encrypt = true;
						ntEngine.CompressionOptions.Password = v3job.Options.File.FileCompressP;
					}
					switch (v3job.Options.File.FileCompressLevel)
					{
						case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileCompressLevelEnum.Best:
							ntEngine.CompressionOptions.CompressionLevel = BA.BackupEngines.NTBackup.CompressionLevelEnum.BestCompression;
							break;
						case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileCompressLevelEnum.Normal:
							ntEngine.CompressionOptions.CompressionLevel = BA.BackupEngines.NTBackup.CompressionLevelEnum.NormalCompression;
							break;
						case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileCompressLevelEnum.Quick:
							ntEngine.CompressionOptions.CompressionLevel = BA.BackupEngines.NTBackup.CompressionLevelEnum.FastCompression;
							break;
					}
				}
				// A v3 copy-elsewhere setting is not applied to a NAS destination here; it only
				// raises the unsupported-feature flag.
				if (v3job.Options.File.FileCopy == true)
				{
					this.cannotDoNasFileCopy = true;
				}
				this.noticeFileImportedAsNas = true;
			}
			else
			{
				BA.BackupDestinations.Fixed.LocalDirectoryForFile localdestination = null;

				foreach (BA.BackupDestinations.BackupDestination destination in v4job.BackupEngine.GetDestinations())
				{
					if (destination is BA.BackupDestinations.Fixed.LocalDirectoryForFile)
					{
						localdestination = destination as BA.BackupDestinations.Fixed.LocalDirectoryForFile;
					}
				}

				if (localdestination == null)
					throw new ApplicationException("NTBackup Engine does not support LocalDirectoryForFile!");

				// Same directory rule as the NAS branch: for a specified name only the folder part
				// becomes the destination path.
				string directory = file;
				if (v3job.Options.File.FileNamingMethod == WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileNamingMethodEnum.SpecifiedName)
				{
					directory = WelmeVio.IO.PathHandler.GetDirectoryPathFromFilePath(directory);
				}
				localdestination.DestinationPath = directory;

				switch (v3job.Options.File.FileNamingMethod)
				{
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileNamingMethodEnum.TodaysDate:
						BA.BackupSchemes.Fixed.FixedMostRecentFull localscheme = GetMostRecentFullScheme(localdestination.GetBackupSchemes());
						localscheme.BackupFilename = @"%YEAR%-%MONTH%-%DAY%.bkf";
						BA.BackupDestinations.BackupCache localcache = localscheme.GetBackupCache();
						if (v3job.Options.File.FileDirectoryDelete == true)
						{
							switch (v3job.Options.File.FileDirectoryDeleteMethod)
							{
								case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterDays:
									localcache.Type = BA.BackupDestinations.BackupCacheType.DateRange;
									localcache.NumberOfDaysToKeep = v3job.Options.File.FileDirectoryDeleteAge;
									break;
								case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterNumberOfBackups:
									localcache.Type = BA.BackupDestinations.BackupCacheType.NumberOfBackups;
									localcache.NumberOfBackupsToKeep = 1;
									break;
								case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterSpaceAvailable:
									localcache.Type = BA.BackupDestinations.BackupCacheType.HardDiskSpaceRemaining;
									localcache.SpaceLeftOnDisk = 1024 * 1024 * v3job.Options.File.FileDirectoryDeleteMinimumSpace;
									break;
							}
						}
						else
							localcache.Type = BA.BackupDestinations.BackupCacheType.UseExistingDirectory;

						localscheme.Schedule.BackupTime = v3job.BackupTime.TimeOfDay;
						localscheme.Schedule.BackupDays = new bool[] { 
										v3job.IncludeSundays, 
										true, 
										true, 
										true, 
										true, 
										true, 
										v3job.IncludeSaturdays };

						localscheme.CreateDefaultSchedule();
						localdestination.BackupScheme = localscheme;
						break;
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileNamingMethodEnum.SpecifiedName:
						{
							BA.BackupSchemes.Fixed.FixedMostRecentFull localscheme1 = GetMostRecentFullScheme(localdestination.GetBackupSchemes());
							localscheme1.BackupFilename = WelmeVio.IO.PathHandler.GetFileNameFromFullPath(file);
							BA.BackupDestinations.BackupCache localcache1 = localscheme1.GetBackupCache();
							localcache1.Directory = WelmeVio.IO.PathHandler.GetDirectoryPathFromFilePath(file);
							switch (v3job.Options.File.FileDirectoryDeleteMethod)
							{
								case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterDays:
									localcache1.Type = BA.BackupDestinations.BackupCacheType.DateRange;
									localcache1.NumberOfDaysToKeep = v3job.Options.File.FileDirectoryDeleteAge;
									break;
								case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterNumberOfBackups:
									localcache1.Type = BA.BackupDestinations.BackupCacheType.NumberOfBackups;
									localcache1.NumberOfBackupsToKeep = 1;
									break;
								case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterSpaceAvailable:
									localcache1.Type = BA.BackupDestinations.BackupCacheType.HardDiskSpaceRemaining;
									localcache1.SpaceLeftOnDisk = 1024 * 1024 * v3job.Options.File.FileDirectoryDeleteMinimumSpace;
									break;
							}

							localscheme1.Schedule.BackupTime = v3job.BackupTime.TimeOfDay;
							localscheme1.Schedule.BackupDays = new bool[] { 
										v3job.IncludeSundays, 
										true, 
										true, 
										true, 
										true, 
										true, 
										v3job.IncludeSaturdays };
							localscheme1.CreateDefaultSchedule();
							localdestination.BackupScheme = localscheme1;
						}
						break;
					case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileNamingMethodEnum.WeeklyScheme:
						localdestination.BackupScheme = this.GetAppropriateBackupScheme(localdestination.GetBackupSchemes(), v3job);
						break;
				}

				// The v3 copy location becomes the copy-to cache. Its retention follows the v3
				// delete method only for date-named jobs with the alternative delete option on; in
				// every other case the existing directory is used.
				if (v3job.Options.File.FileCopy == true)
				{
					localdestination.HasCopyToCache = true;
					localdestination.CopyToCache.Directory = v3job.Options.File.FileCopyLocation;
					if (v3job.Options.File.FileNamingMethod == WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileNamingMethodEnum.TodaysDate && v3job.Options.File.FileDirectoryDeleteAlternative == true)
					{
						switch (v3job.Options.File.FileDirectoryDeleteMethod)
						{
							case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterDays:
								localdestination.CopyToCache.Type = BA.BackupDestinations.BackupCacheType.DateRange;
								localdestination.CopyToCache.NumberOfDaysToKeep = v3job.Options.File.FileDirectoryDeleteAge;
								break;
							case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterNumberOfBackups:
								localdestination.CopyToCache.Type = BA.BackupDestinations.BackupCacheType.NumberOfBackups;
								localdestination.CopyToCache.NumberOfBackupsToKeep = 1;
								break;
							case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileDirectoryDeleteMethodEnum.AfterSpaceAvailable:
								localdestination.CopyToCache.Type = BA.BackupDestinations.BackupCacheType.HardDiskSpaceRemaining;
								localdestination.CopyToCache.SpaceLeftOnDisk = 1024 * 1024 * v3job.Options.File.FileDirectoryDeleteMinimumSpace;
								break;
						}
					}
					else
						localdestination.CopyToCache.Type = BA.BackupDestinations.BackupCacheType.UseExistingDirectory;
				}

				v4job.Destination = localdestination;

				if (v3job.Options.File.FileCompress == true)
				{
					BA.BackupEngines.NTBackup.NTBackupEngine ntEngine = v4job.BackupEngine as BA.BackupEngines.NTBackup.NTBackupEngine;
					ntEngine.CompressionOptions.UseCompression = true;
					ntEngine.CompressionOptions.FileFormat = BA.BackupEngines.NTBackup.CompressionFileFormatEnum.ZIP;
					if (v3job.Options.File.FileCompressMethod != "7z")
					{
						this.noticeCompressionIs7z = true;
					}
					if (v3job.Options.File.FileCompressP.Length > 0)
					{
						ntEngine.CompressionOptions.Encrypt = true;
						ntEngine.CompressionOptions.Password = v3job.Options.File.FileCompressP;
					}
					switch (v3job.Options.File.FileCompressLevel)
					{
						case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileCompressLevelEnum.Best:
							ntEngine.CompressionOptions.CompressionLevel = BA.BackupEngines.NTBackup.CompressionLevelEnum.BestCompression;
							break;
						case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileCompressLevelEnum.Normal:
							ntEngine.CompressionOptions.CompressionLevel = BA.BackupEngines.NTBackup.CompressionLevelEnum.NormalCompression;
							break;
						case WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.FileCompressLevelEnum.Quick:
							ntEngine.CompressionOptions.CompressionLevel = BA.BackupEngines.NTBackup.CompressionLevelEnum.FastCompression;
							break;
					}
				}
				this.noticeFileImportedAsLocalDirectory = true;
			}

			// In both cases...
			this.CheckBackupDirectory(file);
		}

		/// <summary>
		/// Uses the engine's single tape drive destination and copies the v3 tape settings onto it.
		/// Both timeouts are divided by 60, so 300 becomes 5. The scheme and its schedule come from
		/// GetAppropriateBackupScheme, and media checking is turned off.
		/// </summary>
		private void DoTape(WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupJob v3job, BA.BackupJobs.BackupJob v4job)
		{
			BA.BackupDestinations.Portable.SingleTapeDrive tapedestination = null;

			foreach (BA.BackupDestinations.BackupDestination destination in v4job.BackupEngine.GetDestinations())
			{
				if (destination is BA.BackupDestinations.Portable.SingleTapeDrive)
				{
					tapedestination = destination as BA.BackupDestinations.Portable.SingleTapeDrive;
				}
			}

			if (tapedestination == null)
				throw new ApplicationException("NTBackup Engine does not support tape drive!");

			v4job.Destination = tapedestination;

			tapedestination.LibraryName = v3job.Options.Tape.TapeDevice;
			tapedestination.MediaPoolName = v3job.Options.Tape.MediaPool;
			tapedestination.HardwareCompression = v3job.Options.Tape.HardwareCompression;
			tapedestination.Retension = v3job.Options.Tape.Retension;
			tapedestination.PerformInventory = v3job.Options.Tape.Inventory;
			tapedestination.PerformInventoryTimeout = v3job.Options.Tape.InventoryTimeout / 60;
			tapedestination.MoveToFreeMedia = v3job.Options.Tape.Free;
			tapedestination.MoveToFreeMediaTimeout = v3job.Options.Tape.FreeTimeout / 60;
			tapedestination.StartRSMBeforeBackup = v3job.Options.StartRSM;

			{
				BA.BackupSchemes.DailyBackupScheme tapeScheme = this.GetAppropriateBackupScheme(tapedestination.GetBackupSchemes(), v3job);
				tapedestination.BackupScheme = tapeScheme;
				tapedestination.MediaCheckOptions.ManageMedia = false;
				v4job.Destination = tapedestination;
			}
		}

		/// <summary>
		/// Picks the scheme whose type matches the lower-cased v3 scheme ID: ".basic" or "custom"
		/// choose GenericBasic, and the other suffixes choose their generic counterparts. The loop
		/// does not stop at a match, so the last match in array order wins. With no match, an
		/// ApplicationException names the ID. Simple schemes get the v3 time, Monday to Friday on
		/// and the weekend from the v3 flags. The two weekly schemes set their own days, and
		/// CreateDefaultSchedule runs last in every case.
		/// </summary>
		private BA.BackupSchemes.DailyBackupScheme GetAppropriateBackupScheme(BA.BackupSchemes.BackupScheme[] schemes, WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupJob v3job)
		{
			bool dailyScheme = true;
			BA.BackupSchemes.DailyBackupScheme backupScheme = null;

			foreach (BA.BackupSchemes.BackupScheme tapescheme in schemes)
			{
				if (tapescheme is BA.BackupSchemes.GenericBasic)
				{
					if (v3job.SchemeProgID.ToLower().Contains(".basic") == true || v3job.SchemeProgID.ToLower().Contains("custom") == true)
					{
						backupScheme = tapescheme as BA.BackupSchemes.DailyBackupScheme;
					}
				}

				if (tapescheme is BA.BackupSchemes.GenericIntermediate && v3job.SchemeProgID.ToLower().Contains(".intermediate"))
				{
					backupScheme = tapescheme as BA.BackupSchemes.DailyBackupScheme;
				}

				if (tapescheme is BA.BackupSchemes.GenericProfessional && v3job.SchemeProgID.ToLower().Contains(".professional"))
				{
					backupScheme = tapescheme as BA.BackupSchemes.DailyBackupScheme;
				}

				if (tapescheme is BA.BackupSchemes.GenericGFS && v3job.SchemeProgID.ToLower().Contains(".gfs"))
				{
					backupScheme = tapescheme as BA.BackupSchemes.DailyBackupScheme;
				}

				if (tapescheme is BA.BackupSchemes.GenericDailyNWeekly && v3job.SchemeProgID.ToLower().Contains(".dailynweekly"))
				{
					BA.BackupSchemes.GenericDailyNWeekly dailyNWeekly = tapescheme as BA.BackupSchemes.GenericDailyNWeekly;
					dailyNWeekly.WeeklyParameters.NumWeeks = v3job.SchemeOptions.DailyNWeeklyNumber;
					dailyNWeekly.WeeklyParameters.StartDateTime = v3job.SchemeOptions.DailyNWeeklyStart.Date;
					// v3 day numbers start at 1, while DayOfWeek starts with Sunday at 0, so v3 1
					// gives Sunday and 2 gives Monday.
					dailyNWeekly.WeeklyParameters.WeeklyDay = (DayOfWeek)(v3job.SchemeOptions.DailyNWeeklyDay - 1);

					backupScheme = dailyNWeekly;
					backupScheme.Schedule.BackupTime = v3job.BackupTime.TimeOfDay;
					backupScheme.Schedule.BackupDays = v3job.SchemeOptions.DailyNWeeklyBackupDays;

					CheckForCustomisations(v3job.SchemeOptions.DailyNWeeklyBackupMethods, v3job.SchemeOptions.DailyNWeeklyBackupModes, v3job.SchemeOptions.DailyNWeeklyBackupEject, v3job.SchemeOptions.DailyNWeeklyBackupSwap);

					dailyScheme = false;
				}

				if (tapescheme is BA.BackupSchemes.GenericNWeekDaily && v3job.SchemeProgID.ToLower().Contains(".nweek"))
				{
					BA.BackupSchemes.GenericNWeekDaily nWeekDaily = tapescheme as BA.BackupSchemes.GenericNWeekDaily;
					nWeekDaily.WeeklyParameters.NumWeeks = v3job.SchemeOptions.NWeekNumber;
					nWeekDaily.WeeklyParameters.StartDateTime = v3job.SchemeOptions.NWeekStart.Date;

					backupScheme = nWeekDaily;
					backupScheme.Schedule.BackupTime = v3job.BackupTime.TimeOfDay;
					backupScheme.Schedule.BackupDays = v3job.SchemeOptions.NWeekBackupDays;

					CheckForCustomisations(v3job.SchemeOptions.NWeekBackupMethods, v3job.SchemeOptions.NWeekBackupModes, v3job.SchemeOptions.NWeekBackupEject, v3job.SchemeOptions.NWeekBackupSwap);

					dailyScheme = false;
				}
			}

			if (backupScheme == null)
				throw new ApplicationException("Unable to find scheme: " + v3job.SchemeProgID);

			if (dailyScheme == true)
			{
				backupScheme.Schedule.BackupTime = v3job.BackupTime.TimeOfDay;
				backupScheme.Schedule.BackupDays = new bool[] { 
										v3job.IncludeSundays, 
										true, 
										true, 
										true, 
										true, 
										true, 
										v3job.IncludeSaturdays };
			}

			backupScheme.CreateDefaultSchedule();
			return backupScheme;
		}

		/// <summary>
		/// Returns the first fixed most-recent-full scheme of the destination and throws
		/// ApplicationException if there is none.
		/// </summary>
		private BA.BackupSchemes.Fixed.FixedMostRecentFull GetMostRecentFullScheme(BA.BackupSchemes.BackupScheme[] schemes)
		{
			foreach (BA.BackupSchemes.BackupScheme scheme in schemes)
			{
				if (scheme is BA.BackupSchemes.Fixed.FixedMostRecentFull)
				{
					return scheme as BA.BackupSchemes.Fixed.FixedMostRecentFull;
				}
			}
			throw new ApplicationException("Cannot find most recent full scheme for destination");
		}

		/// <summary>
		/// Raises the custom-scheme notice when a v3 weekly scheme differs from the plain pattern.
		/// That happens for any method other than Full, any mode other than Overwrite, or any day
		/// whose eject or swap flag differs from Sunday off, Monday to Friday on, Saturday off. For
		/// example, eject on Saturday is enough. eject and swap need at least seven entries, Sunday
		/// first.
		/// </summary>
		private void CheckForCustomisations(
			WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupMethodEnum[] methods,
			WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupModeEnum[] modes,
			bool[] eject, bool[] swap)
		{
			bool[] standard = new bool[] { 
										false, 
										true, 
										true, 
										true, 
										true, 
										true, 
										false };

			foreach (WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupMethodEnum method in methods)
			{
				if (method != WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupMethodEnum.Full)
				{
					this.manualCustomScheme = true;
				}
			}
			foreach (WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupModeEnum mode in modes)
			{
				if (mode != WelmeVio.VBUtils.SupportedApplications.BackupAssistV3.BackupModeEnum.Overwrite)
				{
					this.manualCustomScheme = true;
				}
			}
			for (int i = 0; i < 7; i++)
			{
				if (eject[i] != standard[i])
				{
					this.manualCustomScheme = true;
				}
				if (swap[i] != standard[i])
				{
					this.manualCustomScheme = true;
				}
			}
		}

		/// <summary>
		/// Removes every job the BA daemon proxy lists, with one RemoveJob call each. The proxy
		/// must already be bound, as StartUpgradeServices does.
		/// </summary>
		private void DeleteJobs()
		{
			BA.BackupJobs.BackupJob[] jobs = WelmeVio.BA.Daemons.Core.FlexibleBADaemonProxy.Instance.Jobs.ListJobs();
			foreach (BA.BackupJobs.BackupJob job in jobs)
			{
				WelmeVio.BA.Daemons.Core.FlexibleBADaemonProxy.Instance.Jobs.RemoveJob(job);
			}
		}

		/// <summary>
		/// A fixed list of six feature texts, built anew on every read and independent of the
		/// migration's results.
		/// </summary>
		public StringCollection BenefitList
		{
			get
			{
				StringCollection list = new StringCollection();
				list.Add(lsStrongBackupStorageOptionsstrongWhenBackingUpToF);
				list.Add(lsStrongMediaUsageReportsstrongAtTheEndOfEachBacku);
				list.Add(lsStrongMediaTrackingstrongWhenThisFeatureIsActiva);
				list.Add(lsStrongStandaloneExchangeSQLBackupsstrongYouMayNo);
				list.Add(lsStrongSQLServerBackupstrongNoPrerequisitesRequir);
				list.Add(lsStrongSQLServerRestoreWizardstrongRestoreDatabas);
				return list;
			}
		}

		/// <summary>
		/// Built from the flags on each read, so it reflects the conversion only after DoActivities
		/// has run. The backup directory entry joins its text, the v3 install directory, an
		/// explanatory sentence and the collected list items inside an unordered list.
		/// </summary>
		public StringCollection ImportantNotices
		{
			get
			{
				StringCollection list = new StringCollection();
				if (this.noticeFileImportedAsLocalDirectory == true)
				{
					list.Add(lsStrongBackuptofileJobImportstrongYourBackupJobH2);
				}
				if (this.noticeFileImportedAsNas == true)
				{
					list.Add(lsStrongBackuptofileJobImportstrongYourBackupJobHa);
				}
				if (this.noticeReminderMessagesForFixedDestination == true)
				{
					list.Add(lsStrongRemindersForFixedMediastrongYourV3BackupJo);
				}
				if (this.noticeDVDScheme == true)
				{
					list.Add(lsStrongDVDSchemesSchedulingstrongOpticalDrivesHav);
				}
				if (this.noticeBackupDirectoryMayBeDeleted == true)
				{
					list.Add(lsStrongBackupDirectoriesSetToV3DefaultsstrongOneO + GetV3InstallDirectory() + ". If you uninstall BackupAssist v3, these directories will be deleted, and your backup jobs may fail. We recommend reviewing your backup job and creating new backup directories, instead of using the Version 3 defaults. Please change the following directories:\n<ul>" + this.noticeBackupDirectoryList + @"</ul>");
				}
				if (this.noticeExchangeMailboxIncludeInBackup == true)
				{
					list.Add(lsStrongExchangeMailboxBackupsIncludedInBackupstro);
				}
				if (this.noticeCompressionIs7z == true)
				{
					list.Add(lsStrongCompressionTypeIsNow7zstrongTheCompression);
				}
				return list;
			}
		}

		/// <summary>
		/// The script, maintenance and scheme entries depend on flags set during conversion. The
		/// custom email and tape label entries are read straight from the v3 settings, so they do
		/// not need DoActivities to have run.
		/// </summary>
		public StringCollection ManualMigrationRequired
		{
			get
			{
				StringCollection list = new StringCollection();
				if (this.manualScripts == true)
				{
					list.Add(lsStrongPrebackupAndPostbackupScriptsstrongYouNeed);
				}
				if (this.manualMaintenanceScheduling == true)
				{
					list.Add(lsStrongMaintenanceRemindersstrongYouMustSetUpTheS);
				}
				if (v3.CustomEmail.HasChanged == true)
				{
					list.Add(lsStrongCustomizedEmailsstrongYouHaveCustomizedThe);
				}
				if (v3.CustomTapeLabels.HasChanged == true)
				{
					list.Add(lsStrongCustomizedTapemediaLabelsstrongYouHaveCust);
				}
				if (this.manualCustomScheme == true)
				{
					list.Add(lsStrongCustomizedSchemeSchedulestrongYouHaveCusto);
				}
				return list;
			}
		}

		/// <summary>
		/// Lists v3 features that could not be carried over, one text per flag raised during
		/// conversion.
		/// </summary>
		public StringCollection NoLongerSupported
		{
			get
			{
				StringCollection list = new StringCollection();
				if (this.cannotDoSQLBackupDirectory == true)
				{
					list.Add(lsStrongSQLServerBackupDirectorystrongWhenBackingU);
				}
				if (this.cannotDoNasFileCopy == true)
				{
					list.Add(lsStrongBackupToNASAndCopyElsewherestrongWhenBacki);
				}
				if (this.cannotDoMailboxStore == true)
				{
					list.Add(lsStrongIndividualMailboxStoreBackupstrongFollowin);
				}
				return list;
			}
		}

		/// <summary>
		/// Finds the v3 install directory through COM registration. The default value under the
		/// settings class's CLSID key gives a class ID, and that ID's InprocServer32 default value
		/// is the server file path. The directory of that path is returned, and if either value
		/// reads as empty, the result is null.
		/// </summary>
		private string GetV3InstallDirectory()
		{
			string v3_clsGlobals_clsid = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\BASettings.clsGlobals\CLSID", "", string.Empty);
			if (v3_clsGlobals_clsid != string.Empty)
			{
				string v3_inprocserver32 = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CLASSES_ROOT\CLSID\" + v3_clsGlobals_clsid + @"\InprocServer32", "", string.Empty);
				if (v3_inprocserver32 != string.Empty)
				{
					return Path.GetDirectoryName(v3_inprocserver32);
				}
			}
			return null;
		}
	}
}
