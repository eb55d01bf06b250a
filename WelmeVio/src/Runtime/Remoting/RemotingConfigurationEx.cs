using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace WelmeVio.Runtime.Remoting
{
	public static class RemotingConfigurationEx
	{
		private static List<IChannel> channels = new List<IChannel>();

		/// <summary>
		/// Registers one named IPC client channel, once. Names keep channels apart: Mono refuses a
		/// second channel under the default name.
		/// </summary>
		public static void RegisterClientChannel(string name)
		{
			lock (channels)
			{
				if (ChannelServices.GetChannel(name) != null)
					return;
				System.Collections.Hashtable properties = new System.Collections.Hashtable();
				properties["name"] = name;
				IpcClientChannel channel = new IpcClientChannel(properties, new BinaryClientFormatterSinkProvider());
				ChannelServices.RegisterChannel(channel, false);
				channels.Add(channel);
			}
		}

		/// <summary>Unregisters the channels registered through this class.</summary>
		public static void CleanupChannels()
		{
			lock (channels)
			{
				foreach (IChannel channel in channels)
					ChannelServices.UnregisterChannel(channel);
				channels.Clear();
			}
		}
	}
}
