/*
 * Runs one backup job execution, named by its execution key, from a borderless, minimized form
 * that never shows in the taskbar. The static constructor loads the static settings once, before
 * any instance is built. On load, the form reloads the execution's settings until its status reads
 * Pending, giving up after 30 one-second waits. It then logs an error and closes if the status is
 * still New, and logs a warning and carries on for any other status. Otherwise it hands the
 * execution to an Executor, which runs asynchronously and closes the form by raising
 * ExecutionComplete.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Security.Cryptography;
using System.Windows;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using WelmeVio.BA.BackupJobs;
using WelmeVio.BA.Core;
using WelmeVio.Logging;
using WelmeVio.Settings;
using WelmeVio.Utility;

namespace BAExecutorWinApp
{
	public class BAExecutor : System.Windows.Forms.Form
	{
		#region Fields

		private System.ComponentModel.Container components;
		private String executionKey;
		private Executor executor;
		#endregion

		#region Lifecycle

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

		private void InitializeComponent()
		{
			this.SuspendLayout();
			//
			// BAExecutor
			//
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(0, 0);
			this.ControlBox = false;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "BAExecutor";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.Load +=new System.EventHandler(BAExecutor_Load);
			this.ResumeLayout(false);

		}

		#endregion

		#region Lifecycle

		#region Class

		/// <summary>
		/// A static constructor runs once, before the first instance is created, so the settings
		/// are loaded before the form's Load handler reads any execution settings.
		/// </summary>
		static BAExecutor()
		{
			//	We need to initialize the static settings as soon as possible s
			//	the settings root path can be set.
			WelmeVio.Settings.StaticSettings.Load (typeof(BAExecutor));
		}

		#endregion

		#region Instance

		public BAExecutor (String executionKey)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Kept for the Load handler, which builds the BackupJobExecution from it.
			this.executionKey = executionKey;
		}
        #endregion

		#endregion

		#region Event Handlers

		private void BAExecutor_Load(object sender, System.EventArgs e)
		{
			int numberOfRetries = 0;

			BackupJobExecution backupJobExecution = new BackupJobExecution (executionKey);
			// The post-increment runs only while the status is not Pending, so there are at most
			// 30 waits and reloads, about 30 seconds in all.
			while (backupJobExecution.CurrentStatus != BackupExecutionStatus.Pending  &&  numberOfRetries++ < 30)
			{
				Thread.Sleep (1000);
				
				backupJobExecution.LoadSettings ();
			}
			
			// Still New after the retries means the execution never loaded, so the form closes
			// without running anything.
			if (backupJobExecution.CurrentStatus == BackupExecutionStatus.New)
			{
				EventLog.LogError (ErrorLevel.Critical, "BAExecutorWinApp", "BAE002", "Error - the backup execution failed to load. Execution key: " + executionKey);
				Close ();
				return;
			}
			// Any other status that is not Pending is only logged, and the run still goes ahead.
			if (backupJobExecution.CurrentStatus != BackupExecutionStatus.Pending)
			{
				EventLog.LogError (ErrorLevel.Critical, "BAExecutorWinApp", "BAE001", "Warning - the backup execution status is not 'pending' as expected. The status is " + backupJobExecution.CurrentStatus.ToString () + " for execution " + executionKey);
			}

			executor = new Executor (backupJobExecution, this);
			// The handler is attached before Initialize and RunAsync, so it is in place before the
			// run starts.
			executor.ExecutionComplete +=new ExecutionCompleteEventHandler(executor_ExecutionComplete);
			executor.Initialize ();
			executor.RunAsync ();

			// Keeps the form hidden while the executor runs in the background.
			Visible = false;
		}

		private void executor_ExecutionComplete(object sender, ExecutionCompleteEventArgs args)
		{
			Close ();
		}

		#endregion
	}
}
