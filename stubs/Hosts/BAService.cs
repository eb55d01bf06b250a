// Stand-in for Windows service control of the product's services. Each service's state and
// startup type are kept in $WELMEVIO_STUBS/services.txt (name <TAB> state <TAB> startup type);
// a service not listed there is installed, running and automatic. Stop, start and set change it.
using System;
using System.Collections.Generic;
using System.IO;
using WelmeVio.ServiceProcess;
using WelmeVio.Stubs;

namespace WelmeVio.ServiceProcess
{
	public enum ServiceStartupType
	{
		Automatic,
		Manual,
		Disabled
	}
}

namespace WelmeVio.BA.ServiceProcess
{
	public enum BAServiceType
	{
		v3_RemoteControl,
		v3_Emergency,
		v4_BAMonitor
	}

	public static class BAService
	{
		private static string StateFile
		{
			get { return Path.Combine(StandInState.Folder, "services.txt"); }
		}

		private static void Change(BAServiceType service, string state, string startup)
		{
			Dictionary<string, string[]> services = new Dictionary<string, string[]>();
			if (File.Exists(StateFile))
			{
				foreach (string line in File.ReadAllLines(StateFile))
				{
					string[] row = line.Split('\t');
					if (row.Length == 3)
						services[row[0]] = row;
				}
			}
			string[] current;
			if (!services.TryGetValue(service.ToString(), out current))
				current = new string[] { service.ToString(), "Running", ServiceStartupType.Automatic.ToString() };
			if (state == "Running" && current[2] == ServiceStartupType.Disabled.ToString())
				throw new InvalidOperationException("The service " + service + " is disabled and cannot be started.");
			services[current[0]] = new string[] { current[0], state ?? current[1], startup ?? current[2] };

			List<string> lines = new List<string>();
			foreach (string[] row in services.Values)
				lines.Add(string.Join("\t", row));
			Directory.CreateDirectory(StandInState.Folder);
			File.WriteAllLines(StateFile, lines.ToArray());
		}

		public static void ServiceStop(BAServiceType service, int timeoutSeconds)
		{
			Change(service, "Stopped", null);
		}

		public static void ServiceStart(BAServiceType service, int timeoutSeconds)
		{
			Change(service, "Running", null);
		}

		public static void SetStartupType(BAServiceType service, ServiceStartupType startupType)
		{
			Change(service, null, startupType.ToString());
		}
	}
}
