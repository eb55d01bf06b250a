/*
 * Holds the switches a TreeReplicator reads while it runs: archive-bit filtering and clearing,
 * deleting extra entries, forced copies, hard links, dry runs, shadow copies and verbose logging,
 * plus an optional selection file.
 */
using System;

namespace WelmeVio.Replicator
{
	/// <summary>What a TreeReplicator does; every switch defaults to off and no selection file.</summary>
	public class Options
	{
		#region Fields

		private bool useArchiveBit = false;
		/// <summary>
		/// Null, or a path with an empty LogicalPath, means every file is selected.
		/// </summary>
		private WelmeVio.Traverser.Path backupSelectionFile = null;
		private bool clearArchiveBit = false;
		private bool deleteFiles = false;
		/// <summary>
		/// Copies even when length and last write time already match the destination.
		/// </summary>
		private bool alwaysCopy = false;
		private bool hardLink = false;
		/// <summary>
		/// Logs every step but changes neither destination nor archive bits.
		/// </summary>
		private bool dryRun = false;
		private bool useVSS = false;
		/// <summary>
		/// Controls only LogEntryText; errors are reported whatever its value.
		/// </summary>
		private bool verbose = false;

		#endregion

		#region Properties

		public bool UseArchiveBit
		{
			get { return useArchiveBit; }
			set { useArchiveBit = value; }
		}

		public WelmeVio.Traverser.Path BackupSelectionFile
		{
			get { return backupSelectionFile; }
			set { backupSelectionFile = value; }
		}

		public bool ClearArchiveBit
		{
			get { return clearArchiveBit; }
			set { clearArchiveBit = value; }
		}

		public bool DeleteFiles
		{
			get { return deleteFiles; }
			set { deleteFiles = value; }
		}

		public bool AlwaysCopy
		{
			get { return alwaysCopy; }
			set { alwaysCopy = value; }
		}

		public bool HardLink
		{
			get { return hardLink; }
			set { hardLink = value; }
		}

		public bool DryRun
		{
			get { return dryRun; }
			set { dryRun = value; }
		}

		public bool UseVSS
		{
			get { return useVSS; }
			set { useVSS = value; }
		}

		public bool Verbose
		{
			get { return verbose; }
			set { verbose = value; }
		}

		#endregion
	}
}
