using System;

namespace WelmeVio.Commands.Remoting
{
	/// <summary>Where the service's daemons listen: the IPC port named by WELMEVIO_IPC_PORT.</summary>
	[Serializable]
	public class IpcConnectionSpecification
	{
		private string portName;

		public IpcConnectionSpecification()
		{
			portName = Environment.GetEnvironmentVariable("WELMEVIO_IPC_PORT");
			if (string.IsNullOrEmpty(portName))
				portName = "WelmeVio";
		}

		public string PortName
		{
			get { return portName; }
		}

		public string UrlFor(string daemonName)
		{
			return "ipc://" + portName + "/" + daemonName;
		}
	}

	/// <summary>Sends each command over IPC to the daemon it names.</summary>
	public class IpcCommandInvoker : ICommandInvoker
	{
		private IpcConnectionSpecification specification;

		public IpcCommandInvoker(IpcConnectionSpecification specification)
		{
			this.specification = specification;
		}

		public object Invoke(Command command)
		{
			WelmeVio.Daemons.CommandDaemon daemon = (WelmeVio.Daemons.CommandDaemon)Activator.GetObject(typeof(WelmeVio.Daemons.CommandDaemon), specification.UrlFor(command.DaemonName));
			return daemon.Execute(command);
		}
	}
}
