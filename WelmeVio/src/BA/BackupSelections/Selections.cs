/*
 * Describes what a job backs up beyond plain files: file exclusions, system state, Exchange
 * storage groups and mailboxes, and SQL Server instances with their databases. Each type only
 * stores values and appends to its lists, with no further behavior. The Exchange types keep the
 * logon they were built with next to the server or group they name. SQLServerSelections reuses
 * SelectionCollection, so SQL instances keep the order in which they were added.
 */
using System;
using System.Collections.Generic;
using WelmeVio.BA.IO.ExchangePicker.Helpers;
using WelmeVio.SupportedApplications;
using WelmeVio.UserId;

namespace WelmeVio.BA.BackupSelections
{
	/// <summary>Files matching a name in a folder (and, recursive, below it) left out of the backup.</summary>
	[Serializable]
	public class FileExclusionSelection
	{
		private string file;
		private string folder;
		private bool recursive;

		public FileExclusionSelection(string file, string folder, bool recursive)
		{
			this.file = file;
			this.folder = folder;
			this.recursive = recursive;
		}

		public string File
		{
			get { return file; }
		}

		public string Folder
		{
			get { return folder; }
		}

		public bool Recursive
		{
			get { return recursive; }
		}
	}

	[Serializable]
	public class SystemSelections
	{
		private bool systemState;

		public bool SystemState
		{
			get { return systemState; }
			set { systemState = value; }
		}
	}

	/// <summary>An Exchange storage group to back up.</summary>
	[Serializable]
	public class ExchangeStorageSelection
	{
		private string storageGroup;
		private LogonUPD logon;

		public ExchangeStorageSelection(string storageGroup, LogonUPD logon)
		{
			this.storageGroup = storageGroup;
			this.logon = logon;
		}

		public string StorageGroup
		{
			get { return storageGroup; }
		}
	}

	/// <summary>An Exchange server and the storage groups of it to back up.</summary>
	[Serializable]
	public class ExchangeServerSelection
	{
		private ServerInfo serverInfo;
		private LogonUPD logon;
		/// <summary>
		/// Add appends without checking, so a storage group added twice is listed twice.
		/// </summary>
		private List<ExchangeStorageSelection> storageGroups = new List<ExchangeStorageSelection>();
		/// <summary>
		/// This starts false, so a new server selection is inactive until IsActive is set.
		/// </summary>
		private bool isActive;

		public ExchangeServerSelection(ServerInfo serverInfo, LogonUPD logon)
		{
			this.serverInfo = serverInfo;
			this.logon = logon;
		}

		public void Add(ExchangeStorageSelection storage)
		{
			storageGroups.Add(storage);
		}

		public List<ExchangeStorageSelection> StorageGroups
		{
			get { return storageGroups; }
		}

		public bool IsActive
		{
			get { return isActive; }
			set { isActive = value; }
		}
	}

	/// <summary>Mailboxes of an Exchange server to export.</summary>
	[Serializable]
	public class ExchangeMailboxSelection
	{
		public enum MailboxSelectionType
		{
			AllMailboxes,
			IncludeMailboxesSelected,
			IncludeMailboxesNotSelected
		}

		private ExchangeServer server;
		private bool isActive;
		/// <summary>
		/// A new mailbox selection starts as AllMailboxes, with an empty Mailboxes list and
		/// IsActive false.
		/// </summary>
		private MailboxSelectionType selectionType = MailboxSelectionType.AllMailboxes;
		private List<string> mailboxes = new List<string>();

		public ExchangeMailboxSelection(ExchangeServer server)
		{
			this.server = server;
		}

		public bool IsActive
		{
			get { return isActive; }
			set { isActive = value; }
		}

		public MailboxSelectionType SelectionType
		{
			get { return selectionType; }
			set { selectionType = value; }
		}

		public List<string> Mailboxes
		{
			get { return mailboxes; }
		}

		public void AddMailbox(string mailbox)
		{
			mailboxes.Add(mailbox);
		}
	}

	/// <summary>A SQL server instance and the databases of it to back up.</summary>
	[Serializable]
	public class SQLServerSelection
	{
		/// <summary>
		/// A new selection uses integrated authentication with an empty user name and password, so
		/// UserName and Password matter only once this is set to false.
		/// </summary>
		private bool useIntegratedAuthentication = true;
		private string userName = "";
		private string password = "";
		private string instanceName = "";
		/// <summary>
		/// By default every database is selected and the include list is empty; the setters accept
		/// any array, including null.
		/// </summary>
		private bool isAllDatabases = true;
		private string[] includeDatabases = new string[0];

		public bool UseIntegratedAuthentication
		{
			get { return useIntegratedAuthentication; }
			set { useIntegratedAuthentication = value; }
		}

		public string UserName
		{
			get { return userName; }
			set { userName = value; }
		}

		public string Password
		{
			get { return password; }
			set { password = value; }
		}

		public string InstanceName
		{
			get { return instanceName; }
			set { instanceName = value; }
		}

		public bool IsAllDatabases
		{
			get { return isAllDatabases; }
			set { isAllDatabases = value; }
		}

		public string[] IncludeDatabases
		{
			get { return includeDatabases; }
			set { includeDatabases = value; }
		}
	}

	/// <summary>
	/// Adds nothing to its base class; as a subclass it can still be put into SQLServerSelections.
	/// </summary>
	[Serializable]
	public class MSSQLServerSelection : SQLServerSelection
	{
	}

	/// <summary>
	/// Inherits AddSelection and enumeration, so it has the same order-kept, add-only behavior as
	/// its base.
	/// </summary>
	[Serializable]
	public class SQLServerSelections : SelectionCollection<SQLServerSelection>
	{
	}
}
