using System;
using System.IO;
using WelmeVio.Daemons.StandardLogging;

namespace WelmeVio.Logging
{
	public enum ErrorLevel
	{
		Critical,
		Alert,
		Medium,
		Warning
	}

	/// <summary>
	/// The project's log: log.txt in the data folder (Mono's event log keeps nothing). With
	/// StandardLoggingDaemonProxy.UseServer, entries go through the logging daemon, and to the
	/// file here when it cannot be reached. Logging never throws.
	/// </summary>
	public static class EventLog
	{
		public static void LogDebug(string category, string message)
		{
			Log("Debug", category, "", message);
		}

		public static void LogError(ErrorLevel level, string category, string code, string message)
		{
			Log(level.ToString(), category, code, message);
		}

		public static void AlternateLog(string category, string message)
		{
			Log("Information", category, "", message);
		}

		internal static void Log(string level, string category, string code, string message)
		{
			string line = string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}\t{4}", DateTime.Now, level, category, code, message);
			try
			{
				if (StandardLoggingDaemonProxy.UseServer)
				{
					StandardLoggingDaemonProxy.Log(line);
					return;
				}
			}
			catch
			{
			}
			try
			{
				AppendToFile(line);
			}
			catch
			{
			}
		}

		internal static void AppendToFile(string line)
		{
			string folder = WelmeVio.Settings.SettingsStore.Folder;
			Directory.CreateDirectory(folder);
			lock (typeof(EventLog))
			{
				File.AppendAllText(Path.Combine(folder, "log.txt"), line + Environment.NewLine);
			}
		}
	}
}
