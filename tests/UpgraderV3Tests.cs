/*
 * Tests a migration from an old installation. The fixture writes a settings file, selection files,
 * a pre-backup script, an Exchange server list and a DVD burner list, registers that installation,
 * and runs MakeActivities and then DoActivities once. It then does the same for a second
 * installation whose only job names an unknown scheme, and records the exception that ends that
 * run. xUnit builds the fixture once and shares it among every test in UpgraderV3Tests. Each
 * test's constructor points the environment variables back at the first run's data, installs a
 * single-threaded command daemon as the proxy instance, and indexes the migrated jobs by name.
 * Tests then check the jobs, the settings reloaded by Stored<T>, the service states and the
 * notices against the values in Settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UpgraderV3;
using WelmeVio.Activities;
using WelmeVio.BA.BackupDestinations;
using WelmeVio.BA.BackupDestinations.Fixed;
using WelmeVio.BA.BackupDestinations.Portable;
using WelmeVio.BA.BackupEngines.NTBackup;
using WelmeVio.BA.BackupJobs;
using WelmeVio.BA.BackupSchemes;
using WelmeVio.BA.BackupSchemes.Fixed;
using WelmeVio.BA.Daemons.Core;
using WelmeVio.BA.GlobalSelections;
using WelmeVio.BA.GlobalSelections.Email;
using WelmeVio.BA.GlobalSelections.NetSend;
using WelmeVio.BA.GlobalSelections.Printer;
using WelmeVio.Daemons;
using WelmeVio.Settings;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Lays out an old installation and runs the migration once, as a caller does; a second
	/// installation holds a job whose scheme matches nothing.
	/// </summary>
	public class MigrationFixture : IDisposable
	{
		/// <summary>
		/// Unique per fixture, so the two installations and their data directories never collide
		/// with other runs.
		/// </summary>
		public string Root = Path.Combine(Path.GetTempPath(), "upgrade-" + Guid.NewGuid().ToString("N"));
		public UpgradeLogic Upgrade;
		public ActivityCollection Activities;
		public ActivityCollection FailedActivities;
		public Exception Failure;

		/// <summary>
		/// This is a verbatim string, so \x01 and \x02 are literal characters here, not escapes;
		/// the migration itself splits the lists on them. Jobs.Count is 7, matching the seven job
		/// blocks, and the tests expect seven completed job activities. {v3} and {root} are
		/// replaced by Install.
		/// </summary>
		private const string Settings = @"General.Broadcast=ADMINPC;BOSS
General.Printers=HP LaserJet\x01Canon
Service.BackupIdentityUsername=backup
Service.BackupIdentityPassword=secret
Service.BackupIdentityDomain=OFFICE
Service.MappedDrives=M\x01\\srv\share\x01\x01\x02N\x02\\nas\data\x02bob\x02pw\x02X\x02\\lost
Email.ActivateMail=true
Email.ServerAuthentication=true
Email.ServerName=mail.office.local
Email.ServerPort=587
Email.Username=mailer
Email.Password=mailpw
Email.MailInterface=SMTPSockets
Email.OutgoingName=Backup
Email.OutgoingAddress=backup@office.local
Email.ReminderName=Ann;Bob
Email.ReminderAddress=ann@office.local;bob@office.local
Email.ReportName=Ann
Email.ReportAddress=ann@office.local
CustomEmail.HasChanged=true
Jobs.Count=7
Jobs.0.KeyName=J1
Jobs.0.JobName=DVD
Jobs.0.BackupTime=2006-01-02 20:30
Jobs.0.IncludeSaturdays=true
Jobs.0.Options.SelectionFile={v3}/empty.bks
Jobs.0.Options.Destination=DVD
Jobs.0.Options.DVD.BurnerDrive=e
Jobs.0.Options.DVD.WorkingDirectory={v3}/dvdcache
Jobs.0.Options.DVD.FileDirectoryDelete=true
Jobs.0.Options.DVD.FileDirectoryDeleteMethod=AfterSpaceAvailable
Jobs.0.Options.DVD.FileDirectoryDeleteMinimumSpace=5000
Jobs.0.Options.DVD.FileCompress=true
Jobs.0.Options.DVD.FileCompressMethod=zip
Jobs.0.Options.DVD.FileCompressP=pw
Jobs.0.Options.DVD.FileCompressLevel=Best
Jobs.0.Notification.EmailReminder=true
Jobs.1.KeyName=J2
Jobs.1.JobName=NAS
Jobs.1.Options.Destination=File
Jobs.1.Options.SelectionFile={v3}/unc.bks
Jobs.1.Options.File.File=\\nas\backups\weekly
Jobs.1.Options.File.FileCopy=true
Jobs.1.Options.FilesToExclude=C:\Temp\*.tmp /s\x01*.bak
Jobs.1.Notification.EmailReport=true
Jobs.1.Notification.PrintReport=true
Jobs.1.Notification.EmailReminder=true
Jobs.2.KeyName=J3
Jobs.2.JobName=Local
Jobs.2.Options.Destination=File
Jobs.2.Options.SelectionFile={v3}/local.bks
Jobs.2.Options.File.File={root}/out
Jobs.2.Options.File.FileCopy=true
Jobs.2.Options.File.FileCopyLocation={root}/copy
Jobs.2.Options.File.FileDirectoryDeleteAlternative=true
Jobs.2.Options.File.FileDirectoryDeleteMethod=AfterNumberOfBackups
Jobs.3.KeyName=J4
Jobs.3.JobName=Tape GFS
Jobs.3.SchemeProgID=Schemes.GFS
Jobs.3.Options.SelectionFile={v3}/empty.bks
Jobs.3.Options.Destination=Tape
Jobs.3.Options.Tape.InventoryTimeout=150
Jobs.3.Options.Tape.FreeTimeout=59
Jobs.3.Options.ExchangeServer=EXCH1
Jobs.3.Options.ExchangeDomainController=DC1
Jobs.3.Options.ExchangeInformationStores=SG1\Store A;SG1\Store B;SG2
Jobs.3.SQL.DoSQLBackup=true
Jobs.3.SQL.Jobs.Count=2
Jobs.3.SQL.Jobs.0.WorkingDirectory={root}/sql
Jobs.3.SQL.Jobs.0.Databases=sales;hr
Jobs.3.SQL.Jobs.1.WorkingDirectory={root}/sql2
Jobs.4.KeyName=J5
Jobs.4.JobName=Tape DailyNWeekly
Jobs.4.SchemeProgID=Schemes.DailyNWeekly
Jobs.4.Options.SelectionFile={v3}/empty.bks
Jobs.4.Options.Destination=Tape
Jobs.4.SchemeOptions.DailyNWeeklyNumber=3
Jobs.4.SchemeOptions.DailyNWeeklyDay=1
Jobs.4.SchemeOptions.DailyNWeeklyBackupDays=0,1,1,0,0,0,0
Jobs.4.SchemeOptions.DailyNWeeklyBackupEject=0,1,1,1,1,1,0
Jobs.4.SchemeOptions.DailyNWeeklyBackupSwap=0,1,1,1,1,1,0
Jobs.5.KeyName=J6
Jobs.5.JobName=Tape NWeek
Jobs.5.SchemeProgID=Schemes.NWeek
Jobs.5.Options.SelectionFile={v3}/empty.bks
Jobs.5.Options.Destination=Tape
Jobs.5.SchemeOptions.NWeekBackupEject=0,1,1,1,1,1,0
Jobs.5.SchemeOptions.NWeekBackupSwap=0,1,1,1,1,1,0
Jobs.6.KeyName=J7
Jobs.6.JobName=Weekly custom
Jobs.6.SchemeProgID=Schemes.Custom
Jobs.6.Options.SelectionFile={v3}/empty.bks
Jobs.6.Options.Destination=File
Jobs.6.Options.File.File={root}/weekly
Jobs.6.Options.File.FileNamingMethod=WeeklyScheme
";

		public MigrationFixture()
		{
			// Registry data is kept under Root as well, so the migration does not touch the
			// machine registry.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
			Environment.SetEnvironmentVariable("WELMEVIO_STUBS", Path.Combine(Root, "stubs"));
			Directory.CreateDirectory(Path.Combine(Root, "stubs"));
			// This line names the same server and domain controller as the Tape GFS job.
			File.WriteAllText(Path.Combine(Root, "stubs", "exchange.txt"), "EXCH1\tDC1\t6.5\tOffice\tSite\n");
			// The DVD job for drive "e" is expected to end up with 5540, one of the speeds listed
			// for E.
			File.WriteAllText(Path.Combine(Root, "stubs", "burners.txt"), "E\tDVD-RW\t1385,2770,5540,11080\n");

			string v3 = Install("v3", Settings);
			// Selection files are written as UTF-16. The unc.bks lines sit on \\srv\share, the
			// share mapped as M. In local.bks, the trailing " /Exclude" makes the second line an
			// excluded selection.
			File.WriteAllText(Path.Combine(v3, "unc.bks"), "\\\\srv\\share\\docs\\\n\\\\srv\\share\\more\\\n", Encoding.Unicode);
			File.WriteAllText(Path.Combine(v3, "local.bks"), Root + "/data/\n" + Root + "/data/b.txt /Exclude\n", Encoding.Unicode);
			File.WriteAllText(Path.Combine(v3, "empty.bks"), "", Encoding.Unicode);
			// The script is named after the J3 job's key. The tests expect it to produce the
			// "Pre-backup and Post-backup scripts" manual-migration notice.
			File.WriteAllText(Path.Combine(v3, "Prebackup-J3.bat"), "net use\n");
			// WELMEVIO_DATA is set only now, after the installation is written and before
			// UpgradeLogic is created.
			Environment.SetEnvironmentVariable("WELMEVIO_DATA", Path.Combine(Root, "data"));
			Upgrade = NewUpgrade();
			// MakeActivities builds the activity list that DoActivities then runs, so it must be
			// called first.
			Activities = Upgrade.MakeActivities();
			Upgrade.DoActivities();

			// The second run gets its own data and stubs directories, so it cannot disturb what
			// the first run stored.
			Install("v3-unmatched", "Jobs.Count=1\nJobs.0.KeyName=U1\nJobs.0.SchemeProgID=Schemes.Unknown\nJobs.0.Options.Destination=Tape\n");
			Environment.SetEnvironmentVariable("WELMEVIO_DATA", Path.Combine(Root, "data-unmatched"));
			Environment.SetEnvironmentVariable("WELMEVIO_STUBS", Path.Combine(Root, "stubs-unmatched"));
			UpgradeLogic unmatched = NewUpgrade();
			FailedActivities = unmatched.MakeActivities();
			// Record.Exception captures the failure, so the fixture still finishes and the tests
			// can inspect it.
			Failure = Record.Exception(() => unmatched.DoActivities());
		}

		public void Dispose()
		{
			Directory.Delete(Root, true);
		}

		private string Install(string name, string settings)
		{
			string v3 = Path.Combine(Root, name);
			Directory.CreateDirectory(v3);
			// Placeholders become absolute paths before the file is written.
			File.WriteAllText(Path.Combine(v3, "settings.txt"), settings.Replace("{v3}", v3).Replace("{root}", Root));
			WelmeVio.Stubs.V3.clsGlobals.Register(v3);
			return v3;
		}

		private static UpgradeLogic NewUpgrade()
		{
			// The true argument lets Activator use a non-public constructor.
			return (UpgradeLogic)Activator.CreateInstance(typeof(UpgradeLogic), true);
		}
	}

	[Collection("Console")]
	public class UpgraderV3Tests : IClassFixture<MigrationFixture>
	{
		private MigrationFixture fixture;
		private Dictionary<string, BackupJob> jobs = new Dictionary<string, BackupJob>();

		public UpgraderV3Tests(MigrationFixture fixture)
		{
			this.fixture = fixture;
			// Reset for each test because the fixture's last step left these variables pointing at
			// the unmatched run.
			Environment.SetEnvironmentVariable("WELMEVIO_DATA", Path.Combine(fixture.Root, "data"));
			Environment.SetEnvironmentVariable("WELMEVIO_STUBS", Path.Combine(fixture.Root, "stubs"));
			FlexibleBADaemonProxy.SetInstance(new SpecificDaemonCommandInvoker(BACommandDaemon.CreateInstance(BACommandDaemon.RunMode.SingleThreaded)), false);
			// Jobs are keyed by name; a repeated name would replace the earlier job.
			foreach (BackupJob job in FlexibleBADaemonProxy.Instance.Jobs.ListJobs())
				jobs[job.Name] = job;
		}

		/// <summary>A new instance with what is kept.</summary>
		private static T Stored<T>()
		{
			// Stored<T> creates a fresh T and calls SettingsBase's non-public LoadSettings through
			// reflection, so the values come from storage, not from memory. T must derive from
			// SettingsBase for the call to work.
			T stored = (T)Activator.CreateInstance(typeof(T), true);
			typeof(SettingsBase).GetMethod("LoadSettings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(stored, null);
			return stored;
		}

		private static NTBackupSelectionsCollection Selections(BackupJob job)
		{
			// The cast throws if the job's selections are of another type.
			return (NTBackupSelectionsCollection)job.Selections;
		}

		[Fact]
		public void EveryStepCompletesAndServicesAreSwitched()
		{
			// Activities run in this key order, with the job imports grouped under "jobs".
			Assert.Equal(new[] { "-3", "-2", "-1", "0", "1", "2", "3", "4", "5", "jobs", "9", "10", "11" }, fixture.Activities.Activities.Select(a => a.Key));
			Assert.All(fixture.Activities.Activities, a => Assert.Equal(ActivityStatus.Complete, a.Status));
			Assert.Equal(7, ((ActivityCollection)fixture.Activities["jobs"]).Activities.Count(a => a.Status == ActivityStatus.Complete));
			string services = File.ReadAllText(Path.Combine(fixture.Root, "stubs", "services.txt"));
			// The migration leaves the old services stopped and disabled, and the new monitor
			// running and automatic.
			Assert.Contains("v3_RemoteControl\tStopped\tDisabled", services);
			Assert.Contains("v3_Emergency\tStopped\tDisabled", services);
			Assert.Contains("v4_BAMonitor\tRunning\tAutomatic", services);
		}

		[Fact]
		public void UnmatchedSchemeEndsTheRun()
		{
			Assert.IsType<ApplicationException>(fixture.Failure);
			Assert.Equal("Unable to find scheme: Schemes.Unknown", fixture.Failure.Message);
			// The run stops inside "jobs": that group stays Started and step 9 never starts.
			Assert.Equal(ActivityStatus.Started, fixture.FailedActivities["jobs"].Status);
			Assert.Equal(ActivityStatus.NotStarted, fixture.FailedActivities["9"].Status);
		}

		[Fact]
		public void SettingsAndListsReadBack()
		{
			Assert.Equal("backup", Stored<WelmeVio.Preferences.BasicPreferences>().UserName);
			WelmeVio.Web.Mail.MailServer mail = Stored<WelmeVio.Web.Mail.MailServer>();
			Assert.True(mail.Enabled);
			Assert.Equal(587, mail.ServerPort);
			Assert.Equal("mailer", mail.Username);
			// The MailInterface value SMTPSockets maps to SocketsSend.
			Assert.Equal(WelmeVio.Web.Mail.ConnectionType.SocketsSend, mail.ConnectionType);
			Assert.Equal("backup@office.local", mail.FromAddress.EmailAddress);

			// Names pair with addresses by position; Ann, in two lists, is one global entry.
			Assert.Equal(new[] { "Ann <ann@office.local>", "Bob <bob@office.local>" }, Stored<GlobalEmailList>().List.Select(a => a.Address));
			Assert.Equal(new[] { "ADMINPC", "BOSS" }, Stored<NetSendList>().List.Select(a => a.Address));
			Assert.Equal(new[] { "HP LaserJet", "Canon" }, Stored<GlobalPrinterList>().List.Select(a => a.Address));

			// Mapped drives come in groups of four, an incomplete group is dropped, and UNC
			// selections on a known share use its entry.
			List<NetworkPath> paths = Stored<GlobalSelections>().List;
			// M has empty user fields and so uses the default logon; N carries its own user and
			// password.
			Assert.Equal(new[] { "M:|\\\\srv\\share|True", "N:|\\\\nas\\data|False" }, paths.Select(p => p.DriveLetter + "|" + p.UNCPath + "|" + p.Logon.UseDefault));
			// Every NAS selection links to M's network path, the first entry.
			Assert.All(Selections(jobs["NAS"]).FileSelections, s => Assert.Equal(paths[0].Key, s.PathInfo.NetworkPathKey));
		}

		[Fact]
		public void SelectionLinesAndExclusions()
		{
			List<string> lines = Selections(jobs["Local"]).FileSelections.Select(s => s.PathInfo.Path + "|" + s.Include).ToList();
			// The " /Exclude" suffix is removed from the path and turns Include off.
			Assert.Equal(new[] { fixture.Root + "/data/|True", fixture.Root + "/data/b.txt|False" }, lines);
			// UNC selections keep only the path within the share, and they are recursive.
			Assert.Equal(new[] { "\\docs\\|True", "\\more\\|True" }, Selections(jobs["NAS"]).FileSelections.Select(s => s.PathInfo.Path + "|" + s.Recursive));
			// "C:\Temp\*.tmp /s" splits into a folder and a file pattern, with /s making it
			// recursive. A bare "*.bak" has no folder and is not recursive.
			Assert.Equal(new[] { "C:\\Temp\\|*.tmp|True", "|*.bak|False" }, Selections(jobs["NAS"]).FileExclusionSelections.Select(e => e.Folder + "|" + e.File + "|" + e.Recursive));
		}

		[Fact]
		public void DestinationsCachesAndCompression()
		{
			OpticalDriveForFile dvd = (OpticalDriveForFile)jobs["DVD"].Destination;
			// The lowercase "e" becomes the drive letter 'E'.
			Assert.Equal('E', dvd.DriveLetter);
			Assert.Equal(5540, dvd.WriteSpeed);
			Assert.Equal(BackupCacheType.HardDiskSpaceRemaining, dvd.LocalCache.Type);
			// 5000 MB minimum space becomes 5000 × 1024 × 1024 = 5242880000 bytes.
			Assert.Equal(5000L * 1024 * 1024, dvd.LocalCache.SpaceLeftOnDisk);
			DailyBackupScheme dvdScheme = (DailyBackupScheme)dvd.BackupScheme;
			Assert.Equal(new TimeSpan(20, 30, 0), dvdScheme.Schedule.BackupTime);
			// IncludeSaturdays adds Saturday to the Monday-to-Friday runs.
			Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday }, dvdScheme.ScheduledRuns.Select(r => r.Day).ToArray());
			CompressionOptions compression = ((NTBackupEngine)jobs["DVD"].BackupEngine).CompressionOptions;
			// A zip password turns on encryption, and the level Best becomes BestCompression.
			Assert.True(compression.UseCompression && compression.Encrypt);
			Assert.Equal("pw", compression.Password);
			Assert.Equal(CompressionLevelEnum.BestCompression, compression.CompressionLevel);

			NASForFile nas = (NASForFile)jobs["NAS"].Destination;
			// \\nas\backups\weekly splits into the server "nas" and the path "\backups\weekly".
			Assert.Equal("nas", nas.ServerName);
			Assert.Equal("\\backups\\weekly", nas.RelativePath);
			Assert.Equal("%YEAR%-%MONTH%-%DAY%.bkf", ((FixedMostRecentFull)nas.BackupScheme).BackupFilename);

			LocalDirectoryForFile local = (LocalDirectoryForFile)jobs["Local"].Destination;
			Assert.Equal(fixture.Root + "/out", local.DestinationPath);
			Assert.True(local.HasCopyToCache);
			Assert.Equal(BackupCacheType.NumberOfBackups, local.CopyToCache.Type);
			// AfterNumberOfBackups becomes a cache that keeps one backup.
			Assert.Equal(1, local.CopyToCache.NumberOfBackupsToKeep);

			SingleTapeDrive tape = (SingleTapeDrive)jobs["Tape GFS"].Destination;
			// The expected 2 and 0 match the settings 150 and 59 divided by 60, with the remainder
			// dropped.
			Assert.Equal(2, tape.PerformInventoryTimeout);
			Assert.Equal(0, tape.MoveToFreeMediaTimeout);
			Assert.False(tape.MediaCheckOptions.ManageMedia);
		}

		[Fact]
		public void SchemeChosenByProgID()
		{
			Assert.IsType<GenericGFS>(jobs["Tape GFS"].Destination.BackupScheme);
			GenericDailyNWeekly daily = Assert.IsType<GenericDailyNWeekly>(jobs["Tape DailyNWeekly"].Destination.BackupScheme);
			Assert.Equal(3, daily.WeeklyParameters.NumWeeks);
			// DailyNWeeklyDay=1 maps to Sunday. In DailyNWeeklyBackupDays "0,1,1,0,0,0,0",
			// positions 1 and 2 are set, which gives Monday and Tuesday.
			Assert.Equal(DayOfWeek.Sunday, daily.WeeklyParameters.WeeklyDay);
			Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Tuesday }, daily.ScheduledRuns.Select(r => r.Day).ToArray());
			Assert.IsType<GenericNWeekDaily>(jobs["Tape NWeek"].Destination.BackupScheme);
			// The scheme ProgID Schemes.Custom maps to GenericBasic.
			Assert.IsType<GenericBasic>(jobs["Weekly custom"].Destination.BackupScheme);
		}

		[Fact]
		public void NoticesFollowWhatWasImported()
		{
			Assert.Equal(6, fixture.Upgrade.BenefitList.Count);
			string[] important = fixture.Upgrade.ImportantNotices.Cast<string>().ToArray();
			Assert.Equal(7, important.Length);
			Assert.Contains(important, n => n.Contains("imported to backup to a Local Directory"));
			Assert.Contains(important, n => n.Contains("imported to backup to a NAS"));
			Assert.Contains(important, n => n.StartsWith("<strong>Reminders for fixed media"));
			Assert.Contains(important, n => n.StartsWith("<strong>DVD Schemes"));
			// The notice ends with the DVD job's working directory in a list.
			Assert.Contains(important, n => n.EndsWith("<ul><li>" + fixture.Root + "/v3/dvdcache\n</ul>"));
			Assert.Contains(important, n => n.StartsWith("<strong>Exchange mailbox backups included"));
			Assert.Contains(important, n => n.StartsWith("<strong>Compression type is now 7z"));

			string[] manual = fixture.Upgrade.ManualMigrationRequired.Cast<string>().ToArray();
			Assert.Equal(3, manual.Length);
			// Manual notices come in this order: scripts, then customized emails (from
			// CustomEmail.HasChanged), then the customized scheme (from the Schemes.Custom job).
			Assert.StartsWith("<strong>Pre-backup and Post-backup scripts", manual[0]);
			Assert.StartsWith("<strong>Customized emails", manual[1]);
			Assert.StartsWith("<strong>Customized scheme", manual[2]);
			Assert.Equal(3, fixture.Upgrade.NoLongerSupported.Count);
		}
	}
}
