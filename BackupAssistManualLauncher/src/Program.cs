/*
 * Starts a backup job on demand from the command line. It connects to the running backup service
 * over IPC remoting and fetches the job named by the first argument. It then asks that job's
 * backup scheme for a run-now configuration and has the service update the job for the chosen
 * time. An optional second argument marks the run as unscheduled. Any failure inside that sequence
 * ends in a single message box.
 */
using System;
using System.Windows.Forms;
using WelmeVio;
using WelmeVio.Daemons;
using WelmeVio.BA.Daemons;
using WelmeVio.Daemons.StandardLogging;
using WelmeVio.Daemons.Settings;
using WelmeVio.BA.Daemons.Core;
using WelmeVio.Commands.Remoting;
using WelmeVio.Runtime.Remoting;
using WelmeVio.BA.BackupJobs;

namespace BackupAssistManualLauncher
{
    public class Program : ExceptionCatchingProgram
    {
        string[] args;

        [STAThread]
        static void Main(string[] args)
        {
            // With no job name there is nothing to fetch, so startup fails before any remoting is
            // set up.
            if (args.Length == 0) throw new ArgumentException();
            new Program(args).Main();
        }

        public Program(string[] args)
        {
            this.args = args;
        }

        protected override Form CreateMainForm()
        {
            // Returns no form; the launcher's work is done in PostInitialize.
            return null;
        }

        protected override void PostInitialize()
        {
            try
            {
                // Client channels are set up first, ahead of the proxies below that use IPC
                // connections.
                WelmeVioDaemonRemotingConfiguration.SetupRemotingAsClientWithChannels();
                BADaemonRemotingConfiguration.SetupRemotingAsClientWithChannels();

                StandardLoggingDaemonProxy.SetInstance(new StandardLoggingDaemonCommandInvoker(new IpcConnectionSpecification()));
                SettingsDaemonProxy.SetInstance(new BADaemonCommandInvoker(new IpcConnectionSpecification()), true);
                FlexibleBADaemonProxy.SetInstance(new BADaemonCommandInvoker(new IpcConnectionSpecification()), false);

                // Any failure from here on, such as the service not answering, lands in the catch
                // below.
                BackupJob job = FlexibleBADaemonProxy.Instance.Jobs.FetchJob(args[0]);

                // A run counts as normal unless the second argument selects an unscheduled run.
                bool isNormalOperation = true;
                if (args.Length > 1)
                {
                    // Only the first two lowercased characters are compared, so "/U",
                    // "-unscheduled" and "Unscheduled" all select an unscheduled run; a shorter
                    // argument selects none.
                    string noSchedulingArgument = args[1].ToLower().PadRight(2).Substring(0, 2);
                    if (noSchedulingArgument == "/u" || noSchedulingArgument == "-u" || noSchedulingArgument == "un")
                    {
                        isNormalOperation = false;
                    }
                }

                WelmeVio.BA.BackupSchemes.RunNowConfiguration configuration;
                if (!job.Destination.BackupScheme.RunNow(isNormalOperation, out configuration))
                {
                    // When RunNow returns false, the launcher stops without asking the service to
                    // update the job.
                    return;
                }
                string newJobScript;
                // Passes the time chosen by the scheme so the service updates the job for that
                // run.
                FlexibleBADaemonProxy.Instance.Jobs.UpdateJobForRunNow(job, configuration.RunNowTime, out newJobScript);
            }
            catch
            {
                MessageBox.Show("Communication with the BackupAssist service failed.  Please make sure that the service is running.");
            }
        }

        protected override void PostFinalize()
        {
            // Releases the remoting channels set up in PostInitialize.
            RemotingConfigurationEx.CleanupChannels();
        }
    }
}
