/*
 * Mirrors a source folder into a destination. Replicate resolves both roots, optionally reads
 * selection rules and takes a shadow copy, then hands off to ReplicateDirectory.
 * ReplicateDirectory walks the tree depth first, reading through the snapshot path while matching
 * rules, logging and touching archive bits through the live path. ReplicateFile decides per file
 * whether to skip, copy or link, and DeleteExtraEntries prunes each folder afterwards. Per-item
 * failures go to ErrorEntryText and the walk continues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using WelmeVio.VSSInterop;
using Path = System.IO.Path;

namespace WelmeVio.Replicator
{
	public delegate void TextEntryHandler(string text);

	/// <summary>
	/// Makes a destination tree hold the selected files of a source tree: copies (or hard links)
	/// each file whose destination is missing or differs in length or last write time, and
	/// optionally deletes what the source does not hold. A failure on one file is reported through
	/// ErrorEntryText and the run goes on.
	/// </summary>
	public class TreeReplicator
	{
		#region Selection rule

		private class Selection
		{
			public string Path;
			public bool Folder;
			public bool Include;
		}

		#endregion

		#region Fields

		private Options options;
		private WelmeVio.Traverser.Path sourceRoot;
		private WelmeVio.Traverser.Path destinationRoot;
		private string destinationFull;
		private List<Selection> selections;
		/// <summary>
		/// Case-insensitive where the separator is '\', ordinal elsewhere. Used for rule matching,
		/// for recognizing the destination, and for the set of names kept from deletion.
		/// </summary>
		private StringComparison comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

		public event TextEntryHandler LogEntryText;
		public event TextEntryHandler ErrorEntryText;

		#endregion

		#region Instance

		public TreeReplicator(Options options, WelmeVio.Traverser.Path sourceRoot, WelmeVio.Traverser.Path destinationRoot)
		{
			this.options = options;
			this.sourceRoot = sourceRoot;
			this.destinationRoot = destinationRoot;
		}

		#endregion

		#region Native

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool CreateHardLink(string newFileName, string existingFileName, IntPtr securityAttributes);

		[DllImport("libc", EntryPoint = "link", SetLastError = true)]
		private static extern int link(string existingFileName, string newFileName);

		#endregion

		#region Instance Methods

		public void Replicate()
		{
			string source;
			try
			{
				source = Path.GetFullPath(sourceRoot.LogicalPath);
				destinationFull = Path.GetFullPath(destinationRoot.LogicalPath);
				// Trims a trailing separator except from a bare root: "D:\backup\" becomes
				// "D:\backup", while "D:\" stays as it is. This keeps comparisons with
				// Path.Combine results exact.
				if (destinationFull.Length > Path.GetPathRoot(destinationFull).Length)
					destinationFull = destinationFull.TrimEnd(Path.DirectorySeparatorChar);
			}
			catch (Exception ex)
			{
				Error("Error reading {0}: {1}", sourceRoot, ex.Message);
				return;
			}
			if (!Directory.Exists(source))
			{
				Error("Error reading {0}: the source directory does not exist", source);
				return;
			}
			if (options.BackupSelectionFile != null && options.BackupSelectionFile.LogicalPath.Length > 0)
			{
				try
				{
					selections = ReadSelections(options.BackupSelectionFile.LogicalPath, source);
				}
				catch (Exception ex)
				{
					Error("Error reading {0}: {1}", options.BackupSelectionFile, ex.Message);
					return;
				}
			}

			VssSnapshot snapshot = null;
			try
			{
				string readRoot = source;
				if (options.UseVSS)
				{
					snapshot = VssFactory.CreateSnapshot(source);
					Log("Creating shadow copy of {0}", snapshot.VolumeName);
					// Maps the source onto the snapshot: for source "C:\data\docs", reading starts
					// at SnapshotDeviceObject combined with "data\docs".
					readRoot = Path.Combine(snapshot.SnapshotDeviceObject, source.Substring(Path.GetPathRoot(source).Length));
				}
				ReplicateDirectory(readRoot, source, destinationFull);
			}
			catch (Exception ex)
			{
				Error("Error replicating {0}: {1}", source, ex.Message);
			}
			finally
			{
				if (snapshot != null)
				{
					Log("Deleting shadow copy of {0}", snapshot.VolumeName);
					// Runs in finally, so the shadow copy is removed even when replication throws.
					snapshot.Dispose();
				}
			}
		}

		/// <summary>
		/// Reads a UTF-16 selection file: one path a line, a trailing separator marks a folder taken
		/// with all below it, and a " /Exclude" marker at the end of the line makes it an exclusion.
		/// </summary>
		private List<Selection> ReadSelections(string file, string source)
		{
			List<Selection> rules = new List<Selection>();
			foreach (string line in File.ReadAllLines(file, Encoding.Unicode))
			{
				if (line.Trim().Length == 0)
					continue;
				Selection rule = new Selection();
				string path = line.TrimEnd();
				// Example: "docs\ /Exclude" gives Include false, Folder true and Path
				// "<source>\docs".
				rule.Include = !path.EndsWith(" /Exclude", StringComparison.Ordinal);
				if (!rule.Include)
					path = path.Substring(0, path.Length - " /Exclude".Length);
				path = path.Trim();
				rule.Folder = path.EndsWith("\\") || path.EndsWith("/");
				// Relative lines resolve against the source. Trimming the separator lets IsUnder
				// add exactly one.
				rule.Path = Path.GetFullPath(Path.Combine(source, path)).TrimEnd(Path.DirectorySeparatorChar);
				rules.Add(rule);
			}
			return rules;
		}

		private bool IsUnder(string path, string folder)
		{
			// The appended separator stops "C:\data" from matching "C:\database", and a folder
			// does not count as under itself.
			return path.StartsWith(folder + Path.DirectorySeparatorChar, comparison);
		}

		/// <summary>A file is selected when the longest rule that covers it is an inclusion.</summary>
		private bool IsSelected(string file)
		{
			if (selections == null)
				return true;
			Selection best = null;
			foreach (Selection rule in selections)
			{
				bool covers = rule.Folder ? IsUnder(file, rule.Path) : string.Equals(file, rule.Path, comparison);
				// With ">=", the longest covering rule wins, and on a tie the later one. Example:
				// "docs\" included and "docs\tmp\" excluded leaves "docs\tmp\a.txt" unselected. A
				// file no rule covers is unselected.
				if (covers && (best == null || rule.Path.Length >= best.Path.Length))
					best = rule;
			}
			return best != null && best.Include;
		}

		private bool MayHoldSelection(string directory)
		{
			if (selections == null)
				return true;
			foreach (Selection rule in selections)
			{
				// Descends when an inclusion lies below the folder, or the folder is or lies in an
				// included folder. Exclusions never prune, since a deeper inclusion may select
				// files again.
				if (rule.Include && (IsUnder(rule.Path, directory) || (rule.Folder && (string.Equals(directory, rule.Path, comparison) || IsUnder(directory, rule.Path)))))
					return true;
			}
			return false;
		}

		private void ReplicateDirectory(string readDirectory, string liveDirectory, string destinationDirectory)
		{
			if (!Directory.Exists(destinationDirectory))
			{
				Log("Creating directory {0}", destinationDirectory);
				if (!options.DryRun)
					Directory.CreateDirectory(destinationDirectory);
			}

			string[] files = Directory.GetFiles(readDirectory);
			string[] directories = Directory.GetDirectories(readDirectory);
			// Ordinal sorting fixes the order of processing and of log lines, whatever order the
			// file system lists in.
			Array.Sort(files, StringComparer.Ordinal);
			Array.Sort(directories, StringComparer.Ordinal);

			foreach (string file in files)
			{
				string name = Path.GetFileName(file);
				string live = Path.Combine(liveDirectory, name);
				if (IsSelected(live))
					ReplicateFile(file, live, Path.Combine(destinationDirectory, name));
			}

			foreach (string directory in directories)
			{
				string name = Path.GetFileName(directory);
				string live = Path.Combine(liveDirectory, name);
				// Skips the destination when it lies inside the source, so the mirror is not
				// copied into itself.
				if (string.Equals(live, destinationFull, comparison) || !MayHoldSelection(live))
					continue;
				try
				{
					ReplicateDirectory(directory, live, Path.Combine(destinationDirectory, name));
				}
				catch (Exception ex)
				{
					// A failing subfolder is reported and its siblings are still processed.
					Error("Error replicating {0}: {1}", live, ex.Message);
				}
			}

			// The Exists check covers a dry run in which the folder was never created.
			if (options.DeleteFiles && Directory.Exists(destinationDirectory))
				DeleteExtraEntries(readDirectory, destinationDirectory);
		}

		private void ReplicateFile(string readFile, string liveFile, string destinationFile)
		{
			try
			{
				// The archive bit is read from the live file, not from the snapshot.
				if (options.UseArchiveBit && !ArchiveBit.IsSet(liveFile))
				{
					Log("Skipping {0} (archive bit not set)", liveFile);
					return;
				}
				bool exists = File.Exists(destinationFile);
				if (exists && !options.AlwaysCopy && IsIdentical(readFile, destinationFile))
				{
					Log("Skipping {0} (unchanged)", liveFile);
					return;
				}

				Log(options.HardLink ? "Linking {0} to {1}" : "Copying {0} to {1}", liveFile, destinationFile);
				if (!options.DryRun)
				{
					// Never write over the destination in place: it may be a hard link of the source.
					if (exists)
						File.Delete(destinationFile);
					if (options.HardLink)
						MakeHardLink(readFile, destinationFile);
					else
					{
						File.Copy(readFile, destinationFile);
						// Carrying the source time over lets IsIdentical match on the next run.
						File.SetLastWriteTimeUtc(destinationFile, File.GetLastWriteTimeUtc(readFile));
					}
				}

				// Reached only when the file was copied or linked; skipped files keep their bit.
				if (options.ClearArchiveBit)
				{
					Log("Clearing archive bit on {0}", liveFile);
					if (!options.DryRun)
						ArchiveBit.Clear(liveFile);
				}
			}
			catch (Exception ex)
			{
				Error("Error copying {0}: {1}", liveFile, ex.Message);
			}
		}

		private static bool IsIdentical(string first, string second)
		{
			FileInfo a = new FileInfo(first);
			FileInfo b = new FileInfo(second);
			// Mono sets times to the microsecond, so a copy may lose the source's last digit.
			return a.Length == b.Length && Math.Abs((a.LastWriteTimeUtc - b.LastWriteTimeUtc).Ticks) < 10;
		}

		private static void MakeHardLink(string existingFile, string newFile)
		{
			// The two calls take their arguments in opposite order: CreateHardLink takes (new,
			// existing), libc link takes (existing, new).
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				if (!CreateHardLink(newFile, existingFile, IntPtr.Zero))
					throw new IOException("CreateHardLink failed with error " + Marshal.GetLastWin32Error());
			}
			else if (link(existingFile, newFile) != 0)
				throw new IOException("link failed with errno " + Marshal.GetLastWin32Error());
		}

		/// <summary>Deletes what the destination folder holds with no same-named entry in the source folder.</summary>
		private void DeleteExtraEntries(string sourceDirectory, string destinationDirectory)
		{
			// Names come from every source entry, selected or not, so unselected files that still
			// exist in the source are kept in the destination.
			HashSet<string> names = new HashSet<string>(comparison == StringComparison.Ordinal ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
			foreach (string entry in Directory.GetFileSystemEntries(sourceDirectory))
				names.Add(Path.GetFileName(entry));

			string[] entries = Directory.GetFileSystemEntries(destinationDirectory);
			Array.Sort(entries, StringComparer.Ordinal);
			foreach (string entry in entries)
			{
				if (names.Contains(Path.GetFileName(entry)))
					continue;
				try
				{
					Log("Deleting {0}", entry);
					if (options.DryRun)
						continue;
					if (Directory.Exists(entry))
						Directory.Delete(entry, true);
					else
						File.Delete(entry);
				}
				catch (Exception ex)
				{
					Error("Error deleting {0}: {1}", entry, ex.Message);
				}
			}
		}

		private void Log(string format, params object[] args)
		{
			// Progress text goes out only when Verbose is set and someone subscribed.
			if (options.Verbose && LogEntryText != null)
				LogEntryText(string.Format(format, args));
		}

		private void Error(string format, params object[] args)
		{
			if (ErrorEntryText != null)
				ErrorEntryText(string.Format(format, args));
		}

		#endregion
	}
}
