using System;

namespace WelmeVio.Logging
{
	public enum EventLevel
	{
		Debug,
		Verbose,
		Information,
		Important
	}

	/// <summary>The category a class logs under, with the codes of its errors.</summary>
	public interface ILogCategory
	{
		string Category { get; }
	}

	public interface ILoggable
	{
		ILogCategory LogCategory { get; }
	}

	/// <summary>Logs to EventLog under the category the class gives as ILoggable.</summary>
	[Serializable]
	public abstract class LoggingBase
	{
		private string Category
		{
			get { return ((ILoggable)this).LogCategory.Category; }
		}

		protected void LogDebug(string message)
		{
			EventLog.LogDebug(Category, message);
		}

		protected void LogEvent(EventLevel level, string message)
		{
			EventLog.Log(level.ToString(), Category, "", message);
		}

		protected void LogError(ErrorLevel level, string code, string message)
		{
			EventLog.LogError(level, Category, code, message);
		}

		protected void LogError(ErrorLevel level, string code, string message, Exception exception)
		{
			EventLog.LogError(level, Category, code, message + " " + exception);
		}
	}
}
