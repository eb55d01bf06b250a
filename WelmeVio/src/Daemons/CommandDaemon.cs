using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using WelmeVio.Commands;

namespace WelmeVio.Daemons
{
	/// <summary>
	/// A daemon runs the commands sent to it one at a time, in process or published over IPC.
	/// Once killed it refuses every command.
	/// </summary>
	public abstract class CommandDaemon : MarshalByRefObject
	{
		private bool killed = false;

		public object Execute(Command command)
		{
			lock (this)
			{
				if (killed)
					throw new InvalidOperationException(GetType().Name + " has been stopped.");
				return command.Execute(this);
			}
		}

		public void Kill()
		{
			lock (this)
			{
				killed = true;
			}
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	/// <summary>Runs commands on one daemon in this process, passing them and their results by value.</summary>
	public class SpecificDaemonCommandInvoker : ICommandInvoker
	{
		private CommandDaemon daemon;

		public SpecificDaemonCommandInvoker(CommandDaemon daemon)
		{
			this.daemon = daemon;
		}

		public object Invoke(Command command)
		{
			return Copy(daemon.Execute((Command)Copy(command)));
		}

		private static object Copy(object value)
		{
			if (value == null)
				return null;
			BinaryFormatter formatter = new BinaryFormatter();
			using (MemoryStream stream = new MemoryStream())
			{
				formatter.Serialize(stream, value);
				stream.Position = 0;
				return formatter.Deserialize(stream);
			}
		}
	}

	public static class WelmeVioDaemonRemotingConfiguration
	{
		public static void SetupRemotingAsClientWithChannels()
		{
			WelmeVio.Runtime.Remoting.RemotingConfigurationEx.RegisterClientChannel("WelmeVioDaemons");
		}
	}
}
