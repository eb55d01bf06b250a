/*
 * Runs a job through the ntbackup command line and holds the engine's options: selections,
 * compression and encryption settings, timeout, verification, extra parameters, and the embedded
 * mailbox and SQL engines. Run picks the target from the job's destination and writes a selection
 * file, named by the execution key, under the settings folder. It then starts ntbackup, waits for
 * it, and throws on a nonzero exit code. Run builds its command from the job's destination and
 * name and from the file and exclusion selections alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using WelmeVio.BA.BackupDestinations;
using WelmeVio.BA.BackupDestinations.Fixed;
using WelmeVio.BA.BackupDestinations.Portable;
using WelmeVio.BA.BackupEngines.Exmerge;
using WelmeVio.BA.BackupEngines.MSSQL;
using WelmeVio.BA.BackupJobs;
using WelmeVio.BA.BackupSchemes.Fixed;
using WelmeVio.BA.BackupSelections;

namespace WelmeVio.BA.BackupEngines.NTBackup
{
	public enum CompressionFileFormatEnum
	{
		ZIP
	}

	public enum CompressionLevelEnum
	{
		FastCompression,
		NormalCompression,
		BestCompression
	}

	/// <summary>Whether and how the backup file is compressed and encrypted.</summary>
	[Serializable]
	public class CompressionOptions
	{
		private bool useCompression;
		private CompressionFileFormatEnum fileFormat = CompressionFileFormatEnum.ZIP;
		private bool encrypt;
		private string password = "";
		private CompressionLevelEnum compressionLevel = CompressionLevelEnum.NormalCompression;

		public bool UseCompression
		{
			get { return useCompression; }
			set { useCompression = value; }
		}

		public CompressionFileFormatEnum FileFormat
		{
			get { return fileFormat; }
			set { fileFormat = value; }
		}

		public bool Encrypt
		{
			get { return encrypt; }
			set { encrypt = value; }
		}

		public string Password
		{
			get { return password; }
			set { password = value; }
		}

		public CompressionLevelEnum CompressionLevel
		{
			get { return compressionLevel; }
			set { compressionLevel = value; }
		}
	}

	[Serializable]
	public class NTBackupSelectionsCollection
	{
		private SelectionCollection<ExchangeServerSelection> exchangeSelections = new SelectionCollection<ExchangeServerSelection>();
		private SelectionCollection<FileExclusionSelection> fileExclusionSelections = new SelectionCollection<FileExclusionSelection>();
		private SystemSelections systemSelections = new SystemSelections();
		private SelectionCollection<FileSelection> fileSelections = new SelectionCollection<FileSelection>();

		public SelectionCollection<ExchangeServerSelection> ExchangeSelections
		{
			get { return exchangeSelections; }
		}

		public SelectionCollection<FileExclusionSelection> FileExclusionSelections
		{
			get { return fileExclusionSelections; }
		}

		public SystemSelections SystemSelections
		{
			get { return systemSelections; }
		}

		public SelectionCollection<FileSelection> FileSelections
		{
			get { return fileSelections; }
		}
	}

	/// <summary>
	/// Backs a job up with NTBackup: the selections go into a UTF-16 selection file (one path a
	/// line, a trailing separator for a folder taken whole, " /Exclude" for a path left out; an
	/// excluded name may be a pattern, and "folder\**\name" excludes it in the folders below), and
	/// "ntbackup backup @&lt;selection file&gt; /J &lt;job&gt;" writes the backup, to a file (/F) in
	/// a folder or on a share, or to a tape of a media pool (/P).
	/// </summary>
	[Serializable]
	public class NTBackupEngine : BackupEngine
	{
		private NTBackupSelectionsCollection selections = new NTBackupSelectionsCollection();
		private int timeoutPeriod;
		private string additionalCommandlineParameters = "";
		private bool verify;
		/// <summary>
		/// Every new engine starts with one mailbox export engine and one SQL engine, in that
		/// order.
		/// </summary>
		private List<IEmbeddedEngine> embeddedEngines = new List<IEmbeddedEngine>(new IEmbeddedEngine[] { new EmbeddedExmergeEngine(), new EmbeddedMSSQLEngine() });
		private CompressionOptions compressionOptions = new CompressionOptions();

		public override object Selections
		{
			get { return selections; }
		}

		public int TimeoutPeriod
		{
			get { return timeoutPeriod; }
			set { timeoutPeriod = value; }
		}

		public string AdditionalCommandlineParameters
		{
			get { return additionalCommandlineParameters; }
			set { additionalCommandlineParameters = value; }
		}

		public bool Verify
		{
			get { return verify; }
			set { verify = value; }
		}

		public List<IEmbeddedEngine> EmbeddedEngines
		{
			get { return embeddedEngines; }
		}

		public CompressionOptions CompressionOptions
		{
			get { return compressionOptions; }
		}

		public override BackupDestination[] GetDestinations()
		{
			return new BackupDestination[] { new OpticalDriveForFile(), new NASForFile(), new LocalDirectoryForFile(), new SingleTapeDrive() };
		}

		public override void Run(BackupJob job, string executionKey)
		{
			// A file destination gets the backup file (/F): a local directory, a share, or an optical drive's
			// local cache that the disc is burnt from; a tape drive takes it from its media pool (/P).
			string target;
			// Tape is checked first. Its target names the media pool and adds /UM.
			SingleTapeDrive tape = job.Destination as SingleTapeDrive;
			if (tape != null)
				target = string.Format("/P \"{0}\" /UM", tape.MediaPoolName);
			else
			{
				string directory;
				NASForFile share = job.Destination as NASForFile;
				if (share != null)
					directory = @"\\" + share.ServerName + share.RelativePath;
				else if (job.Destination is LocalDirectoryForFile)
					directory = ((LocalDirectoryForFile)job.Destination).DestinationPath;
				else if (job.Destination is OpticalDriveForFile && ((OpticalDriveForFile)job.Destination).HasLocalCache)
					directory = ((OpticalDriveForFile)job.Destination).LocalCache.Directory;
				else
					throw new ApplicationException("NTBackup Engine does not support " + job.Destination.GetType().Name + "!");
				FixedMostRecentFull scheme = job.Destination.BackupScheme as FixedMostRecentFull;
				// A fixed most-recent-full scheme with a filename supplies the name. Otherwise the
				// name is the job name plus .bkf, so a job named Nightly gives Nightly.bkf.
				string fileName = scheme != null && !string.IsNullOrEmpty(scheme.BackupFilename) ? scheme.BackupFilename : job.Name + ".bkf";
				DateTime now = DateTime.Now;
				// %MONTH% and %DAY% become two digits with a leading zero, so month three gives
				// 03. %YEAR% gives four digits, and all other text is kept as it is.
				fileName = fileName.Replace("%YEAR%", now.ToString("yyyy")).Replace("%MONTH%", now.ToString("MM")).Replace("%DAY%", now.ToString("dd"));
				// The share path is joined by hand after trailing backslashes are trimmed, so
				// \\srv\Backups\ with Nightly.bkf gives \\srv\Backups\Nightly.bkf. The share
				// folder is not created, while a local or cache folder is created first so that
				// ntbackup can write into it.
				if (share != null)
					target = string.Format("/F \"{0}\\{1}\"", directory.TrimEnd('\\'), fileName);
				else
				{
					Directory.CreateDirectory(directory);
					target = string.Format("/F \"{0}\"", Path.Combine(directory, fileName));
				}
			}

			List<string> lines = new List<string>();
			foreach (FileSelection selection in selections.FileSelections)
			{
				string path = selection.PathInfo.Path;
				// A recursive selection gets a trailing separator so that ntbackup takes the whole
				// folder; C:\Data becomes C:\Data\. A path that already ends in a separator is
				// left alone.
				if (selection.Recursive && !path.EndsWith(Path.DirectorySeparatorChar.ToString()))
					path += Path.DirectorySeparatorChar;
				// An excluded selection keeps the same path with " /Exclude" added.
				lines.Add(selection.Include ? path : path + " /Exclude");
			}
			foreach (FileExclusionSelection exclusion in selections.FileExclusionSelections)
			{
				lines.Add(Path.Combine(exclusion.Folder, exclusion.File) + " /Exclude");
				// A recursive exclusion adds a second line with ** between the folder and the
				// name. For example, C:\Data and *.tmp give C:\Data\*.tmp and C:\Data\**\*.tmp,
				// both excluded.
				if (exclusion.Recursive)
					lines.Add(Path.Combine(Path.Combine(exclusion.Folder, "**"), exclusion.File) + " /Exclude");
			}
			// The file is named by execution key in the settings folder's Selections subfolder,
			// which is created if it is absent. A repeated key overwrites the earlier file.
			string selectionFile = Path.Combine(Path.Combine(WelmeVio.Settings.SettingsStore.Folder, "Selections"), executionKey + ".bks");
			Directory.CreateDirectory(Path.GetDirectoryName(selectionFile));
			// Encoding.Unicode writes UTF-16 little-endian with a byte order mark.
			File.WriteAllLines(selectionFile, lines.ToArray(), Encoding.Unicode);

			// The @ sits inside the quotes together with the path, so a selection file path with
			// spaces stays one argument.
			ProcessStartInfo start = new ProcessStartInfo("ntbackup", string.Format("backup \"@{0}\" /J \"{1}\" {2}", selectionFile, job.Name, target));
			start.UseShellExecute = false;
			using (Process ntbackup = Process.Start(start))
			{
				// Waits with no time limit. Any nonzero exit code becomes an ApplicationException
				// that carries the code.
				ntbackup.WaitForExit();
				if (ntbackup.ExitCode != 0)
					throw new ApplicationException("NTBackup ended with exit code " + ntbackup.ExitCode + ".");
			}
		}
	}
}
