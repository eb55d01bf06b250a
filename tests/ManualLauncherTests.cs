/*
 * Puts every test that touches process-wide state (environment variables, the current directory,
 * static proxies and flags) into the Console collection so they run one at a time, with one
 * ServiceFixture hosting the daemons over IPC for all of them. The tests drive the manual launcher
 * both in process and as a child, and check the job store's key and copy rules. Others cover
 * settings saved locally or through the settings daemon, localized texts read from the data
 * folder, and event logging through the logging daemon. The last one checks the step order of
 * ExceptionCatchingProgram.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using WelmeVio.BA.BackupDestinations.Fixed;
using WelmeVio.BA.BackupJobs;
using WelmeVio.BA.BackupSchemes.Fixed;
using WelmeVio.BA.Daemons;
using WelmeVio.BA.Daemons.Core;
using WelmeVio.Commands;
using WelmeVio.Commands.Remoting;
using WelmeVio.Daemons;
using WelmeVio.Daemons.Settings;
using WelmeVio.Daemons.StandardLogging;
using WelmeVio.Globalization;
using WelmeVio.Logging;
using WelmeVio.Settings;
using Xunit;
using Launcher = BackupAssistManualLauncher.Program;

namespace Tests
{
	/// <summary>The tests that share the console, the environment and the daemons run one at a time.</summary>
	[CollectionDefinition("Console")]
	public class ConsoleCollection : ICollectionFixture<ServiceFixture>
	{
	}

	/// <summary>The service stand-in's daemons, published over IPC in this process, on a port of their own.</summary>
	public class ServiceFixture
	{
		public ServiceFixture()
		{
			// A fresh port name per test run, set before Host is called, so separate runs of the
			// suite do not share an IPC port.
			Environment.SetEnvironmentVariable("WELMEVIO_IPC_PORT", "tests-" + Guid.NewGuid().ToString("N"));
			WelmeVio.Stubs.Service.Program.Host();
		}
	}

	[Serializable]
	public class SampleSettings : SettingsBase
	{
		/// <summary>
		/// Only this [Setting] field survives Save and Load; NotKept comes back with its
		/// initializer's value.
		/// </summary>
		[Setting]
		public string Kept = "default";
		public string NotKept = "default";

		public SampleSettings()
		{
		}

		protected SampleSettings(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public void Save()
		{
			SaveSettings();
		}

		public void Load()
		{
			LoadSettings();
		}
	}

	public static class SampleTexts
	{
		[LocalizedSetting]
		public static string Greeting = "Hello";
		[LocalizedSetting]
		public static string Farewell = "Goodbye";
	}

	[Collection("Console")]
	public class ManualLauncherTests : IDisposable
	{
		private string data = Path.Combine(Path.GetTempPath(), "runtime-" + Guid.NewGuid().ToString("N"));

		public ManualLauncherTests()
		{
			Environment.SetEnvironmentVariable("WELMEVIO_DATA", data);
			WelmeVioDaemonRemotingConfiguration.SetupRemotingAsClientWithChannels();
			BADaemonRemotingConfiguration.SetupRemotingAsClientWithChannels();
		}

		public void Dispose()
		{
			// Both flags are static and tests below switch them on, so they are reset for the next
			// test in the collection.
			SettingsBase.UseServer = false;
			StandardLoggingDaemonProxy.UseServer = false;
			if (Directory.Exists(data))
				Directory.Delete(data, true);
		}

		private static BackupJob NewJob(string name)
		{
			BackupJob job = new BackupJob();
			job.Name = name;
			job.Destination = new LocalDirectoryForFile();
			job.Destination.BackupScheme = new FixedMostRecentFull();
			return job;
		}

		private static JobsProxy JobsOverIpc()
		{
			FlexibleBADaemonProxy.SetInstance(new BADaemonCommandInvoker(new IpcConnectionSpecification()), false);
			return FlexibleBADaemonProxy.Instance.Jobs;
		}

		[Fact]
		public void LauncherQueuesNormalAndUnscheduledRuns()
		{
			JobsProxy jobs = JobsOverIpc();
			// Each test has a fresh data folder, so keys start at 1 in the order jobs are added.
			Assert.Equal("1", jobs.AddJob(NewJob("Nightly")));
			Assert.Equal("2", jobs.AddJob(NewJob("Weekly")));

			new Launcher(new[] { "Weekly" }).Main();
			// With /u the launcher queues an unscheduled run: 2.2 reports IsNormalOperation false,
			// while the plain call made 2.1, pending and normal.
			new Launcher(new[] { "Weekly", "/u" }).Main();

			BackupJobExecution first = new BackupJobExecution("2.1");
			Assert.Equal(BackupExecutionStatus.Pending, first.CurrentStatus);
			Assert.Equal("2", first.JobKey);
			Assert.True(first.IsNormalOperation);
			Assert.True((DateTime.Now - first.RunTime).TotalMinutes < 1);
			Assert.False(new BackupJobExecution("2.2").IsNormalOperation);
			// Job 1 was never launched, so its first execution reads as New.
			Assert.Equal(BackupExecutionStatus.New, new BackupJobExecution("1.1").CurrentStatus);
		}

		[Fact]
		public void LauncherWithoutArgumentThrows()
		{
			MethodInfo main = typeof(Launcher).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
			// Main is static and non-public, so it is reached by reflection; Invoke wraps what
			// Main throws, leaving the ArgumentException as InnerException.
			TargetInvocationException thrown = Assert.Throws<TargetInvocationException>(() => main.Invoke(null, new object[] { new string[0] }));
			Assert.IsType<ArgumentException>(thrown.InnerException);
		}

		[Fact]
		public void JobStoreRulesInProcess()
		{
			// A single-threaded daemon called directly through SpecificDaemonCommandInvoker,
			// without IPC, so killing it below touches only this test.
			BACommandDaemon daemon = BACommandDaemon.CreateInstance(BACommandDaemon.RunMode.SingleThreaded);
			FlexibleBADaemonProxy.SetInstance(new SpecificDaemonCommandInvoker(daemon), false);
			JobsProxy jobs = FlexibleBADaemonProxy.Instance.Jobs;
			jobs.AddJob(NewJob("Same"));
			jobs.AddJob(NewJob("Same"));

			BackupJob fetched = jobs.FetchJob("Same");
			Assert.Equal("1", fetched.Key);
			// FetchJob returns a copy: renaming it leaves the stored name unchanged. Of the two
			// jobs named Same, key 1 comes back.
			fetched.Name = "Changed";
			Assert.Equal("Same", jobs.ListJobs()[0].Name);
			Assert.Throws<ArgumentException>(() => jobs.FetchJob("Unknown"));

			jobs.RemoveJob(fetched);
			// With key 1 removed, the name resolves to the other Same job, key 2.
			Assert.Equal("2", jobs.FetchJob("Same").Key);
			Assert.Equal("3", jobs.AddJob(NewJob("Third")));
			jobs.RemoveJob(jobs.FetchJob("Third"));
			// Keys are not reused: after 3 is removed, the next job gets 4.
			Assert.Equal("4", jobs.AddJob(NewJob("Fourth")));

			daemon.Kill();
			// A killed daemon refuses commands with InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => jobs.ListJobs());
		}

		[Fact]
		public void LauncherShowsTheServiceMessageForAnUnknownJob()
		{
			// Mono's method trace prints the text that the launcher hands to its message box.
			System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("mono", "--trace=M:System.Windows.Forms.MessageBox:Show \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ManualLauncher.exe") + "\" Unknown");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			using (System.Diagnostics.Process launcher = System.Diagnostics.Process.Start(start))
			{
				// ReadLine blocks, so scanning runs on a task the test can wait on for 20 seconds;
				// it stops at the first MessageBox:Show line, or returns null at end of output.
				System.Threading.Tasks.Task<string> shown = System.Threading.Tasks.Task.Run(delegate
				{
					string line;
					while ((line = launcher.StandardOutput.ReadLine()) != null && !line.Contains("MessageBox:Show"))
					{
					}
					return line;
				});
				bool read = shown.Wait(20000);
				// Killed whether or not the line arrived, so the launcher never outlives the test;
				// read is asserted only afterwards.
				launcher.Kill();
				Assert.True(read);
				Assert.Contains("MessageBox:Show (string)([STRING:", shown.Result);
				Assert.EndsWith(":Communication with the BackupAssist service failed.  Please make sure that the service is running.])", shown.Result);
			}
		}

		[Fact]
		public void SettingsRoundTripLocallyAndThroughTheServer()
		{
			SampleSettings settings = new SampleSettings();
			settings.Kept = "local";
			settings.NotKept = "changed";
			settings.Save();
			SampleSettings loaded = new SampleSettings();
			loaded.Load();
			Assert.Equal("local", loaded.Kept);
			Assert.Equal("default", loaded.NotKept);

			SettingsDaemonProxy.SetInstance(new BADaemonCommandInvoker(new IpcConnectionSpecification()), true);
			SettingsBase.UseServer = true;
			// Through the settings daemon the locally saved value loads, and a value saved through
			// it then loads locally: both paths reach the same stored settings here.
			loaded.Load();
			Assert.Equal("local", loaded.Kept);
			settings.Kept = "server";
			settings.Save();
			SettingsBase.UseServer = false;
			loaded.Load();
			Assert.Equal("server", loaded.Kept);
		}

		[Fact]
		public void LocalizedTextsKeepDefaultsWithoutTranslation()
		{
			LocalizedSettings.Load(typeof(SampleTexts));
			Assert.Equal("Hello", SampleTexts.Greeting);

			string folder = Path.Combine(data, "Localization", System.Globalization.CultureInfo.CurrentUICulture.Name);
			Directory.CreateDirectory(folder);
			// In C# "\\n" writes a backslash and n into the file; Load turns that pair into a
			// newline. The file sits under Localization, the UI culture's name and the type's full
			// name.
			File.WriteAllText(Path.Combine(folder, typeof(SampleTexts).FullName + ".txt"), "Greeting=Hi\\nthere\n");
			LocalizedSettings.Load(typeof(SampleTexts));
			Assert.Equal("Hi\nthere", SampleTexts.Greeting);
			// Farewell has no line in the file, so it keeps its default.
			Assert.Equal("Goodbye", SampleTexts.Farewell);
			// The static field is restored for later tests in the collection.
			SampleTexts.Greeting = "Hello";
		}

		/// <summary>Counts the commands that its daemon carried out.</summary>
		private class CountingInvoker : ICommandInvoker
		{
			private ICommandInvoker inner;
			public int Done;

			public CountingInvoker(ICommandInvoker inner)
			{
				this.inner = inner;
			}

			public object Invoke(Command command)
			{
				object result = inner.Invoke(command);
				// Counted only after Invoke returns, so a command that throws is not counted.
				Done++;
				return result;
			}
		}

		[Fact]
		public void EventLogGoesThroughTheLoggingDaemonOrTheLocalFile()
		{
			string log = Path.Combine(data, "log.txt");
			CountingInvoker daemon = new CountingInvoker(new StandardLoggingDaemonCommandInvoker(new IpcConnectionSpecification()));
			StandardLoggingDaemonProxy.SetInstance(daemon);
			StandardLoggingDaemonProxy.UseServer = true;
			EventLog.LogError(ErrorLevel.Critical, "Tests", "T001", "through the daemon");
			Assert.Equal(1, daemon.Done);

			StandardLoggingCommandDaemon stopped = StandardLoggingCommandDaemon.CreateInstance();
			stopped.Kill();
			CountingInvoker gone = new CountingInvoker(new SpecificDaemonCommandInvoker(stopped));
			StandardLoggingDaemonProxy.SetInstance(gone);
			EventLog.AlternateLog("Tests", "daemon gone");
			// The killed daemon carries out nothing, so the count stays 0, yet the entry still
			// reaches log.txt as its second line.
			Assert.Equal(0, gone.Done);

			string[] lines = File.ReadAllLines(log);
			// Lines are tab-separated and end in level, source, code and message; AlternateLog
			// writes Information with an empty code.
			Assert.EndsWith("\tCritical\tTests\tT001\tthrough the daemon", lines[0]);
			Assert.EndsWith("\tInformation\tTests\t\tdaemon gone", lines[1]);
		}
	}

	[Collection("Console")]
	public class ExceptionCatchingProgramTests
	{
		private class Steps : WelmeVio.ExceptionCatchingProgram
		{
			/// <summary>
			/// Records each overridden step in the order Main calls it.
			/// </summary>
			public List<string> Done = new List<string>();
			public bool Fail;
			public bool WithForm;

			protected override void PostInitialize()
			{
				Done.Add("init");
				if (Fail)
					throw new InvalidOperationException("init failed");
			}

			protected override Form CreateMainForm()
			{
				Done.Add("form");
				if (!WithForm)
					return null;
				Form form = new Form();
				// Closing in Load ends the form at once, so Main returns with load recorded
				// between form and final.
				form.Load += delegate { Done.Add("load"); form.Close(); };
				return form;
			}

			protected override void PostFinalize()
			{
				Done.Add("final");
			}
		}

		[Fact]
		public void StepsRunInOrderAndFailuresReachTheCaller()
		{
			Steps noForm = new Steps();
			noForm.Main();
			// A null form goes straight from CreateMainForm to PostFinalize.
			Assert.Equal(new[] { "init", "form", "final" }, noForm.Done);

			Steps closing = new Steps { WithForm = true };
			closing.Main();
			Assert.Equal(new[] { "init", "form", "load", "final" }, closing.Done);

			Steps failing = new Steps { Fail = true };
			Assert.Throws<InvalidOperationException>(() => failing.Main());
			// A failing PostInitialize skips CreateMainForm, yet PostFinalize still runs before
			// the exception reaches the caller.
			Assert.Equal(new[] { "init", "final" }, failing.Done);
		}
	}
}
