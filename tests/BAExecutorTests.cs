/*
 * Runs BAExecutor.exe under mono as a child process, the way the service starts it, against the
 * job daemons that the Console collection's fixture publishes over IPC in this test process. Each
 * test gets its own temporary root with source files and stores jobs through JobsProxy. Queue
 * turns a run-now request into an execution key, Start launches the executor and Finish checks its
 * exit code. Results are judged by the execution's stored status, the member names tar lists from
 * the .bkf it writes, and the log under the data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using WelmeVio.BA.BackupDestinations;
using WelmeVio.BA.BackupDestinations.Fixed;
using WelmeVio.BA.BackupEngines.NTBackup;
using WelmeVio.BA.BackupJobs;
using WelmeVio.BA.BackupSchemes.Fixed;
using WelmeVio.BA.BackupSelections;
using WelmeVio.BA.Daemons;
using WelmeVio.BA.Daemons.Core;
using WelmeVio.BA.IO.DirectoryPicker;
using WelmeVio.Commands.Remoting;
using Xunit;

namespace Tests
{
	/// <summary>BAExecutor.exe run as the service runs it, against daemons published over IPC in this process.</summary>
	[Collection("Console")]
	public class BAExecutorTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets a fresh root; the GUID
		/// keeps concurrent runs apart, and Dispose removes the whole tree.
		/// </summary>
		private string root = Path.Combine(Path.GetTempPath(), "executor-" + Guid.NewGuid().ToString("N"));
		private JobsProxy jobs;

		public BAExecutorTests()
		{
			// Set before any job is stored; the executor started later inherits this environment,
			// and the log is read back from data/log.txt under this root.
			Environment.SetEnvironmentVariable("WELMEVIO_DATA", Path.Combine(root, "data"));
			Environment.SetEnvironmentVariable("WELMEVIO_STUBS", Path.Combine(root, "stubs"));
			Directory.CreateDirectory(Path.Combine(root, "src", "sub"));
			File.WriteAllText(Path.Combine(root, "src", "a.txt"), "alpha");
			File.WriteAllText(Path.Combine(root, "src", "sub", "b.txt"), "beta");
			BADaemonRemotingConfiguration.SetupRemotingAsClientWithChannels();
			FlexibleBADaemonProxy.SetInstance(new BADaemonCommandInvoker(new IpcConnectionSpecification()), false);
			jobs = FlexibleBADaemonProxy.Instance.Jobs;
		}

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		/// <summary>Stores a job backing <c>selected</c> up to out/, queues a run and returns its execution key.</summary>
		private string Queue(string name, string selected, BackupDestination destination = null, params FileExclusionSelection[] exclusions)
		{
			BackupJob job = new BackupJob();
			job.Name = name;
			job.BackupEngine = new NTBackupEngine();
			NTBackupSelectionsCollection selections = (NTBackupSelectionsCollection)job.Selections;
			selections.FileSelections.AddSelection(new FileSelection(new DPTreeView.PathInfo(selected), true, true));
			foreach (FileExclusionSelection exclusion in exclusions)
				selections.FileExclusionSelections.AddSelection(exclusion);
			if (destination == null)
			{
				destination = new LocalDirectoryForFile();
				((LocalDirectoryForFile)destination).DestinationPath = Path.Combine(root, "out");
			}
			destination.BackupScheme = new FixedMostRecentFull();
			job.Destination = destination;
			jobs.AddJob(job);
			// Fetched back by name to get the stored copy with the key the store assigned; for
			// duplicate names the earliest key comes back, as JobStoreRulesInProcess checks.
			job = jobs.FetchJob(name);
			string script;
			jobs.UpdateJobForRunNow(job, DateTime.Now, out script);
			// The run-now script reads "BAExecutor <key>"; stripping the prefix leaves the
			// execution key, job key then run number, e.g. "2.1" for the first run of job 2.
			return script.Substring("BAExecutor ".Length);
		}

		private static Process Start(string argument)
		{
			string bin = AppDomain.CurrentDomain.BaseDirectory;
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "BAExecutor.exe") + "\" " + argument);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			// bin sits four levels below the repository root, so this reaches stubs/ntbackup;
			// putting it first on PATH makes the executor run that ntbackup, whose .bkf output tar
			// can list.
			start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(bin, "../../../../stubs/ntbackup")) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
			return Process.Start(start);
		}

		private static string Finish(Process process, int expectedCode)
		{
			// Output is drained before WaitForExit so a child that fills the pipe cannot block.
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			Assert.Equal(expectedCode, process.ExitCode);
			return output;
		}

		private static string List(string backupFile)
		{
			return Finish(Process.Start(new ProcessStartInfo("tar", "-tf \"" + backupFile + "\"") { UseShellExecute = false, RedirectStandardOutput = true }), 0);
		}

		[Fact]
		public void RunsThePendingExecutionsJobToSuccessWithoutItsExclusions()
		{
			string src = Path.Combine(root, "src");
			foreach (string file in new[] { "x.tmp", "notes.bak", "sub/y.tmp", "sub/notes.bak" })
				File.WriteAllText(Path.Combine(src, file), file);
			// Job 1 is named "2": the run of job 2 must still back job 2 up.
			Queue("2", Path.Combine(root, "missing"));
			// The job named "2" took key 1, so Nightly is job 2 and its first run is "2.1".
			// "*.tmp" with true drops both .tmp files including sub/y.tmp, while "notes.bak" with
			// false drops only the top-level copy, as the listing checks show.
			string key = Queue("Nightly", src, null, new FileExclusionSelection("*.tmp", src + "/", true), new FileExclusionSelection("notes.bak", src, false));
			Assert.Equal("2.1", key);
			Finish(Start(key), 0);
			Assert.Equal(BackupExecutionStatus.Succeeded, new BackupJobExecution(key).CurrentStatus);
			// No 2.bkf: key 2 was resolved by job key to Nightly, not to the job whose name is
			// "2".
			Assert.False(File.Exists(Path.Combine(root, "out", "2.bkf")));
			string listing = List(Path.Combine(root, "out", "Nightly.bkf"));
			Assert.Contains("src/a.txt", listing);
			Assert.Contains("src/sub/b.txt", listing);
			Assert.Contains("src/sub/notes.bak", listing);
			Assert.DoesNotContain(".tmp", listing);
			Assert.DoesNotContain("src/notes.bak", listing);
		}

		[Fact]
		public void BacksUpToANetworkShare()
		{
			NASForFile share = new NASForFile();
			share.ServerName = "srv";
			share.RelativePath = @"\share\Backups";
			string key = Queue("Shared", Path.Combine(root, "src"), share);
			Finish(Start(key), 0);
			Assert.Equal(BackupExecutionStatus.Succeeded, new BackupJobExecution(key).CurrentStatus);
			Assert.Contains("src/a.txt", List(Path.Combine(root, "stubs", "shares", "srv", "share", "Backups", "Shared.bkf")));
		}

		[Fact]
		public void BadKeysPrintUsage()
		{
			Assert.StartsWith("Usage: BAExecutor <execution key>", Finish(Start(""), 1));
			Assert.StartsWith("Usage: BAExecutor <execution key>", Finish(Start("abc"), 1));
		}

		[Fact]
		public void StatusHandling()
		{
			string failing = Queue("Failing", Path.Combine(root, "missing"));
			string done = Queue("Done", Path.Combine(root, "src"));
			Finish(Start(done), 0);
			// Done's first run succeeded; deleting its output shows whether the rerun below writes
			// it again.
			File.Delete(Path.Combine(root, "out", "Done.bkf"));

			Process failingRun = Start(failing);
			Process unknownRun = Start("99.1");
			// All three runs are started before any is awaited, so they overlap; each exits with
			// 0, including the failing backup and the key with no execution.
			Process doneRun = Start(done);
			Finish(failingRun, 0);
			Finish(unknownRun, 0);
			Finish(doneRun, 0);

			Assert.Equal(BackupExecutionStatus.Failed, new BackupJobExecution(failing).CurrentStatus);
			Assert.Equal(BackupExecutionStatus.New, new BackupJobExecution("99.1").CurrentStatus);
			Assert.Equal(BackupExecutionStatus.Succeeded, new BackupJobExecution(done).CurrentStatus);
			// The rerun of an already succeeded execution logs BAE001 yet writes Done.bkf again,
			// while 99.1 stays New and only logs BAE002.
			Assert.True(File.Exists(Path.Combine(root, "out", "Done.bkf")));
			string log = File.ReadAllText(Path.Combine(root, "data", "log.txt"));
			Assert.Contains("BAE002\tError - the backup execution failed to load. Execution key: 99.1", log);
			Assert.Contains("BAE001\tWarning - the backup execution status is not 'pending' as expected. The status is Succeeded for execution " + done, log);
		}
	}
}
