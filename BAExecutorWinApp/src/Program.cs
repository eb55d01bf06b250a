/*
 * Entry point for the executor process. Main sets up COM security and turns the first argument
 * into an execution key. It then runs a Program instance, which overrides hooks of
 * ExceptionCatchingProgram. CreateMainForm supplies the BAExecutor form, PostInitialize sets up
 * client remoting and IPC daemon proxies, and PostFinalize cleans up the remoting channels.
 */
using System;
using System.Windows.Forms;

using WelmeVio.BA.BackupJobs;
using WelmeVio.BA.Daemons.Core;
using WelmeVio.Commands.Remoting;
using WelmeVio.Daemons.Settings;
using WelmeVio.Logging;

namespace BAExecutorWinApp
{
	public class Program : WelmeVio.ExceptionCatchingProgram
	{
		#region Fields

		private String executionKey;

		#endregion

		#region Main application entry point

		[STAThread]
		static void Main(string[] args)
		{
            // COM security is set up first, before any other work in the process.
            WelmeVio.VSSInterop.ComSecurity.InitializeSecurity();

			try
			{
				// A missing argument throws when args[0] is read, and the catch below handles it.
				String executionKey = new ExecutionKey (args [0]).Key;
				new Program (executionKey).Main ();
			}
			catch
			{
				System.Console.WriteLine ("Usage: BAExecutor <execution key>" + Environment.NewLine + "where <execution key> is <job key>.<job seq>, eg '1.2'");
				Environment.ExitCode = 1;
			}
		}

		#endregion

		#region Instance

		public Program (String executionKey)
		{
			this.executionKey = executionKey;
		}

		#endregion

		#region Instance Methods

		protected override Form CreateMainForm()
		{
            WelmeVio.Logging.EventLog.LogDebug("BAEXEC", "BAExecutor process started, hooked up, and ready to go");
			return new BAExecutor (executionKey);
		}

		protected override void PostInitialize ()
		{
			// The client remoting channels are set up before the proxies below are created, and
			// they are removed again in PostFinalize.
			WelmeVio.Daemons.WelmeVioDaemonRemotingConfiguration.SetupRemotingAsClientWithChannels ();
			WelmeVio.BA.Daemons.BADaemonRemotingConfiguration.SetupRemotingAsClientWithChannels ();

			WelmeVio.Daemons.StandardLogging.StandardLoggingDaemonProxy.SetInstance (new WelmeVio.Daemons.StandardLogging.StandardLoggingDaemonCommandInvoker(new IpcConnectionSpecification ()));
			SettingsDaemonProxy.SetInstance (new BADaemonCommandInvoker(new IpcConnectionSpecification ()), true);
			FlexibleBADaemonProxy.SetInstance (new BADaemonCommandInvoker(new IpcConnectionSpecification ()), false);
			WelmeVio.BA.BackupEngines.Daemons.Core.BADaemonProxy.SetInstance (new BADaemonCommandInvoker(new IpcConnectionSpecification ()));

			// We need to use the server daemon to log in this component
			WelmeVio.Settings.SettingsBase.UseServer = true;
			WelmeVio.Daemons.StandardLogging.StandardLoggingDaemonProxy.UseServer = true;
		}

		protected override void PostFinalize ()
		{
			WelmeVio.Runtime.Remoting.RemotingConfigurationEx.CleanupChannels ();
		}

		#endregion
	}
}
