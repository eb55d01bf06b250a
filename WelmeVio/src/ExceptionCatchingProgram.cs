using System;
using System.Threading;
using System.Windows.Forms;
using WelmeVio.Logging;

namespace WelmeVio
{
	/// <summary>
	/// The frame of a program: PostInitialize, then the main form (if any) runs until it closes,
	/// then PostFinalize. Exceptions from these steps reach the caller; one thrown while the form
	/// runs is logged and ends the program with exit code 1.
	/// </summary>
	public abstract class ExceptionCatchingProgram
	{
		protected abstract Form CreateMainForm();

		protected virtual void PostInitialize()
		{
		}

		protected virtual void PostFinalize()
		{
		}

		public void Main()
		{
			Application.ThreadException += OnThreadException;
			try
			{
				PostInitialize();
				Form form = CreateMainForm();
				// Mono's Application.Run(null) never returns, so a program without a form ends here.
				if (form != null)
				{
					try
					{
						Application.Run(form);
					}
					catch (ObjectDisposedException)
					{
						// Mono throws this when the form closes itself while it loads.
						if (!form.IsDisposed)
							throw;
					}
				}
			}
			finally
			{
				Application.ThreadException -= OnThreadException;
				PostFinalize();
			}
		}

		private void OnThreadException(object sender, ThreadExceptionEventArgs e)
		{
			EventLog.LogError(ErrorLevel.Critical, GetType().Namespace, "", e.Exception.ToString());
			Environment.ExitCode = 1;
			Application.Exit();
		}
	}
}
