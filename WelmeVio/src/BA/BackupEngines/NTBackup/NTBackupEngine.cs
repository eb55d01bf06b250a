using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using WelmeVio.BA.BackupDestinations.Fixed;
using WelmeVio.BA.BackupJobs;
using WelmeVio.BA.BackupSchemes.Fixed;
using WelmeVio.BA.BackupSelections;

namespace WelmeVio.BA.BackupEngines.NTBackup
{
	[Serializable]
	public class NTBackupSelectionsCollection
	{
		private SelectionCollection<FileSelection> fileSelections = new SelectionCollection<FileSelection>();

		public SelectionCollection<FileSelection> FileSelections
		{
			get { return fileSelections; }
		}
	}

	/// <summary>
	/// Backs a job up with NTBackup: the selections go into a UTF-16 selection file (one path a
	/// line, a trailing separator for a folder taken whole, " /Exclude" for a path left out), and
	/// "ntbackup backup @&lt;selection file&gt; /J &lt;job&gt; /F &lt;backup file&gt;" writes the backup file.
	/// </summary>
	[Serializable]
	public class NTBackupEngine : BackupEngine
	{
		private NTBackupSelectionsCollection selections = new NTBackupSelectionsCollection();

		public override object Selections
		{
			get { return selections; }
		}

		public override void Run(BackupJob job, string executionKey)
		{
			LocalDirectoryForFile local = job.Destination as LocalDirectoryForFile;
			if (local == null)
				throw new ApplicationException("NTBackup Engine does not support " + job.Destination.GetType().Name + "!");
			FixedMostRecentFull scheme = local.BackupScheme as FixedMostRecentFull;
			string fileName = scheme != null && !string.IsNullOrEmpty(scheme.BackupFilename) ? scheme.BackupFilename : job.Name + ".bkf";
			string backupFile = Path.Combine(local.DestinationPath, fileName);

			List<string> lines = new List<string>();
			foreach (FileSelection selection in selections.FileSelections)
			{
				string path = selection.PathInfo.Path;
				if (selection.Recursive && !path.EndsWith(Path.DirectorySeparatorChar.ToString()))
					path += Path.DirectorySeparatorChar;
				lines.Add(selection.Include ? path : path + " /Exclude");
			}
			string selectionFile = Path.Combine(Path.Combine(WelmeVio.Settings.SettingsStore.Folder, "Selections"), executionKey + ".bks");
			Directory.CreateDirectory(Path.GetDirectoryName(selectionFile));
			File.WriteAllLines(selectionFile, lines.ToArray(), Encoding.Unicode);
			Directory.CreateDirectory(local.DestinationPath);

			ProcessStartInfo start = new ProcessStartInfo("ntbackup", string.Format("backup \"@{0}\" /J \"{1}\" /F \"{2}\"", selectionFile, job.Name, backupFile));
			start.UseShellExecute = false;
			using (Process ntbackup = Process.Start(start))
			{
				ntbackup.WaitForExit();
				if (ntbackup.ExitCode != 0)
					throw new ApplicationException("NTBackup ended with exit code " + ntbackup.ExitCode + ".");
			}
		}
	}
}
