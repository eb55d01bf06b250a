// Stand-in for the product's Windows service. It hosts the real logging, settings and job daemons
// of WelmeVio on the IPC port (WELMEVIO_IPC_PORT) over the data folder (WELMEVIO_DATA), and once
// a second starts "BAExecutor <key>" once for each pending execution whose time has come.
// Usage: BAService [path of BAExecutor.exe]; it runs until it is killed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using WelmeVio.BA.Daemons.Core;
using WelmeVio.Commands.Remoting;
using WelmeVio.Daemons.Settings.Configuration;
using WelmeVio.Daemons.StandardLogging;

namespace WelmeVio.Stubs.Service
{
	public static class Program
	{
		/// <summary>Publishes the three daemons on the IPC port and returns the job daemon.</summary>
		public static BACommandDaemon Host()
		{
			Hashtable properties = new Hashtable();
			properties["name"] = "BAService";
			properties["portName"] = new IpcConnectionSpecification().PortName;
			BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider();
			provider.TypeFilterLevel = TypeFilterLevel.Full;
			ChannelServices.RegisterChannel(new IpcServerChannel(properties, provider), false);

			BACommandDaemon jobs = BACommandDaemon.CreateInstance(BACommandDaemon.RunMode.SingleThreaded);
			RemotingServices.Marshal(StandardLoggingCommandDaemon.CreateInstance(), typeof(StandardLoggingCommandDaemon).Name);
			RemotingServices.Marshal(SettingsCommandDaemon.CreateInstance(), typeof(SettingsCommandDaemon).Name);
			RemotingServices.Marshal(jobs, typeof(BACommandDaemon).Name);
			return jobs;
		}

		public static void Main(string[] args)
		{
			string executor = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../BAExecutorWinApp/bin/Debug/net48/BAExecutor.exe");
			BACommandDaemon jobs = Host();
			Console.WriteLine("Service listening on ipc://{0}", new IpcConnectionSpecification().PortName);

			HashSet<string> started = new HashSet<string>();
			while (true)
			{
				foreach (string key in jobs.DuePendingExecutions(DateTime.Now))
				{
					if (!started.Add(key))
						continue;
					Console.WriteLine("Starting BAExecutor {0}", key);
					bool onMono = Type.GetType("Mono.Runtime") != null;
					ProcessStartInfo start = new ProcessStartInfo(onMono ? "mono" : executor, (onMono ? "\"" + executor + "\" " : "") + key);
					start.UseShellExecute = false;
					Process.Start(start);
				}
				Thread.Sleep(1000);
			}
		}
	}
}
