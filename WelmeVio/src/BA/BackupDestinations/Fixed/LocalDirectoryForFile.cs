/*
 * Defines the fixed-disk destinations. These are a local directory with an optional copy to a
 * cache folder, a network share given as server plus relative path, a folder for SQL database
 * backups, and a folder for exported mailboxes with a grouping method. The local and share
 * destinations offer the most-recent-full scheme before the generic schemes, while the SQL and
 * mailbox folders each offer a single scheme.
 */
using System;
using WelmeVio.BA.BackupSchemes;
using WelmeVio.BA.BackupSchemes.Fixed;

namespace WelmeVio.BA.BackupDestinations.Fixed
{
	/// <summary>A backup file in a directory of this machine, optionally copied to another folder.</summary>
	[Serializable]
	public class LocalDirectoryForFile : BackupDestination
	{
		private string destinationPath;
		private bool hasCopyToCache;
		/// <summary>
		/// This object exists even when HasCopyToCache is false, so callers can read its settings
		/// without a null check.
		/// </summary>
		private BackupCache copyToCache = new BackupCache();

		public string DestinationPath
		{
			get { return destinationPath; }
			set { destinationPath = value; }
		}

		public bool HasCopyToCache
		{
			get { return hasCopyToCache; }
			set { hasCopyToCache = value; }
		}

		public BackupCache CopyToCache
		{
			get { return copyToCache; }
		}

		public override BackupScheme[] GetBackupSchemes()
		{
			return WithGenericSchemes(new FixedMostRecentFull());
		}
	}

	/// <summary>A backup file on a network share: \\ServerName followed by RelativePath.</summary>
	[Serializable]
	public class NASForFile : BackupDestination
	{
		private string serverName;
		private string relativePath;

		public string ServerName
		{
			get { return serverName; }
			set { serverName = value; }
		}

		/// <summary>
		/// NTBackupEngine appends this directly after \\ServerName, so it is expected to begin with
		/// a backslash; for example, \Backups on server srv gives \\srv\Backups.
		/// </summary>
		public string RelativePath
		{
			get { return relativePath; }
			set { relativePath = value; }
		}

		public override BackupScheme[] GetBackupSchemes()
		{
			return WithGenericSchemes(new FixedMostRecentFull());
		}
	}
}

namespace WelmeVio.BA.BackupDestinations.Fixed.SQL
{
	/// <summary>The folder SQL database backups are written to.</summary>
	[Serializable]
	public class SQLDirectory : BackupDestination
	{
		private string destinationPath;

		public string DestinationPath
		{
			get { return destinationPath; }
			set { destinationPath = value; }
		}

		public override BackupScheme[] GetBackupSchemes()
		{
			// Offers only the embedded SQL scheme, without the generic rotation schemes.
			return new BackupScheme[] { new WelmeVio.BA.BackupSchemes.Fixed.SQL.EmbeddedSQL() };
		}
	}
}

namespace WelmeVio.BA.BackupDestinations.Fixed.Exmerge
{
	public enum GroupingMethod
	{
		IndividualMailboxes,
		MailboxesByDomain,
		SingleFile,
		SingleDirectory
	}

	/// <summary>The folder exported mailboxes are written to, grouped one way.</summary>
	[Serializable]
	public class ExchangeMailboxDirectory : BackupDestination
	{
		private string destinationPath;
		private GroupingMethod groupingMethod = GroupingMethod.IndividualMailboxes;

		public string DestinationPath
		{
			get { return destinationPath; }
			set { destinationPath = value; }
		}

		public GroupingMethod GroupingMethod
		{
			get { return groupingMethod; }
			set { groupingMethod = value; }
		}

		public override BackupScheme[] GetBackupSchemes()
		{
			return new BackupScheme[] { new FixedMostRecentFull() };
		}
	}
}
