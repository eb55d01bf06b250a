using System;
using WelmeVio.Commands;

namespace WelmeVio.BA.BackupEngines.Daemons.Core
{
	/// <summary>The engines' way to the job service.</summary>
	public static class BADaemonProxy
	{
		private static ICommandInvoker invoker;

		public static void SetInstance(ICommandInvoker commandInvoker)
		{
			invoker = commandInvoker;
		}
	}
}
