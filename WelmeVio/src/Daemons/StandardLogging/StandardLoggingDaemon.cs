/*
 * The logging daemon and the proxy that reaches it: the proxy wraps one formatted log line in a
 * LogCommand and hands it to whatever invoker SetInstance stored, and the daemon appends that line
 * to the log file through EventLog.AppendToFile. EventLog asks UseServer before calling Log.
 */
using System;
using WelmeVio.Commands;
using WelmeVio.Commands.Remoting;

namespace WelmeVio.Daemons.StandardLogging
{
	/// <summary>Writes the log entries sent to it into the log file of the data folder.</summary>
	public class StandardLoggingCommandDaemon : CommandDaemon
	{
		public static StandardLoggingCommandDaemon CreateInstance()
		{
			return new StandardLoggingCommandDaemon();
		}

		/// <summary>
		/// Runs under the daemon lock taken by CommandDaemon.Execute, so lines from several callers
		/// are appended one at a time.
		/// </summary>
		internal void Write(string line)
		{
			WelmeVio.Logging.EventLog.AppendToFile(line);
		}
	}

	public class StandardLoggingDaemonCommandInvoker : IpcCommandInvoker
	{
		public StandardLoggingDaemonCommandInvoker(IpcConnectionSpecification specification) : base(specification)
		{
		}
	}

	public static class StandardLoggingDaemonProxy
	{
		#region Log command

		[Serializable]
		private class LogCommand : Command
		{
			private string line;

			public LogCommand(string line)
			{
				this.line = line;
			}

			public override string DaemonName
			{
				get { return typeof(StandardLoggingCommandDaemon).Name; }
			}

			public override object Execute(CommandDaemon daemon)
			{
				((StandardLoggingCommandDaemon)daemon).Write(line);
				return null;
			}
		}

		#endregion

		private static ICommandInvoker invoker;
		private static bool useServer = false;

		public static void SetInstance(ICommandInvoker commandInvoker)
		{
			invoker = commandInvoker;
		}

		/// <summary>Whether EventLog sends its entries to the logging daemon.</summary>
		public static bool UseServer
		{
			// False while no invoker is set, so EventLog never calls Log before SetInstance.
			get { return useServer && invoker != null; }
			set { useServer = value; }
		}

		internal static void Log(string line)
		{
			invoker.Invoke(new LogCommand(line));
		}
	}
}
