/*
 * Configures a SQL Server backup that runs beside a job's main engine. It pairs a SQL folder
 * destination with the embedded SQL scheme and the server selections, and each instance builds its
 * own set.
 */
using System;
using WelmeVio.BA.BackupDestinations;
using WelmeVio.BA.BackupDestinations.Fixed.SQL;
using WelmeVio.BA.BackupSchemes;
using WelmeVio.BA.BackupSchemes.Fixed.SQL;
using WelmeVio.BA.BackupSelections;

namespace WelmeVio.BA.BackupEngines.MSSQL
{
	[Serializable]
	public class MSSQLEngineSelectionsCollection
	{
		private SQLServerSelections sqlSelections = new SQLServerSelections();

		public SQLServerSelections SQLSelections
		{
			get { return sqlSelections; }
		}
	}

	/// <summary>Backs SQL databases up to a folder along with the job.</summary>
	[Serializable]
	public class EmbeddedMSSQLEngine : IEmbeddedEngine
	{
		private SQLDirectory destination = new SQLDirectory();
		/// <summary>
		/// Held here directly and kept apart from destination.BackupScheme, which this class never
		/// sets.
		/// </summary>
		private EmbeddedSQL scheme = new EmbeddedSQL();
		private MSSQLEngineSelectionsCollection selections = new MSSQLEngineSelectionsCollection();

		public BackupDestination Destination
		{
			get { return destination; }
		}

		public BackupScheme Scheme
		{
			get { return scheme; }
		}

		public object Selections
		{
			get { return selections; }
		}
	}
}
