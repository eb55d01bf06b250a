/*
 * Configures an Exchange mailbox export that runs beside a job's main engine, with its own folder
 * destination and mailbox selections. It also keeps per-job state across runs.
 * ExmergeJobTransients stores its [Setting] fields under a key built from its type name and the
 * job key, loading them when it is constructed and writing them on Save.
 */
using System;
using System.Runtime.Serialization;
using WelmeVio.BA.BackupDestinations;
using WelmeVio.BA.BackupDestinations.Fixed.Exmerge;
using WelmeVio.BA.BackupSelections;
using WelmeVio.Settings;

namespace WelmeVio.BA.BackupEngines.Exmerge
{
	[Serializable]
	public class ExmergeEngineSelectionsCollection
	{
		private SelectionCollection<ExchangeMailboxSelection> exchangeMailboxSelections = new SelectionCollection<ExchangeMailboxSelection>();

		public SelectionCollection<ExchangeMailboxSelection> ExchangeMailboxSelections
		{
			get { return exchangeMailboxSelections; }
		}
	}

	/// <summary>Exports Exchange mailboxes to a folder along with the job.</summary>
	[Serializable]
	public class EmbeddedExmergeEngine : IEmbeddedEngine
	{
		private ExchangeMailboxDirectory destination = new ExchangeMailboxDirectory();
		private ExmergeEngineSelectionsCollection selections = new ExmergeEngineSelectionsCollection();

		public BackupDestination Destination
		{
			get { return destination; }
		}

		public object Selections
		{
			get { return selections; }
		}
	}

	/// <summary>What a job's mailbox exports remember between runs, kept under the job's key.</summary>
	[Serializable]
	public class ExmergeJobTransients : SettingsBase
	{
		private string jobKey;
		[Setting]
		private DateTime lastManualExportDate;

		public ExmergeJobTransients(string jobKey)
		{
			this.jobKey = jobKey;
			// Loading happens after jobKey is set because SettingsKey is built from it; for
			// example, job key J1 reads the key ExmergeJobTransients.J1.
			LoadSettings();
		}

		protected ExmergeJobTransients(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		protected override string SettingsKey
		{
			get { return GetType().Name + "." + jobKey; }
		}

		public DateTime LastManualExportDate
		{
			get { return lastManualExportDate; }
			set { lastManualExportDate = value; }
		}

		public void Save()
		{
			SaveSettings();
		}
	}
}
