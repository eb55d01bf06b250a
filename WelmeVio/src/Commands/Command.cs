using System;

namespace WelmeVio.Commands
{
	/// <summary>
	/// A request to one daemon, passed by value. DaemonName names the daemon it is for, so an
	/// invoker that reaches several daemons knows where to send it.
	/// </summary>
	[Serializable]
	public abstract class Command
	{
		public abstract string DaemonName { get; }

		/// <summary>Runs on the daemon, under its lock; the result goes back by value.</summary>
		public abstract object Execute(WelmeVio.Daemons.CommandDaemon daemon);
	}

	public interface ICommandInvoker
	{
		object Invoke(Command command);
	}
}
