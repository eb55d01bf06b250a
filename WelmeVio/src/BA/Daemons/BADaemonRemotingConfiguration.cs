/*
 * Registers the client remoting channel named "BADaemons" through the shared remoting helper.
 */
using System;

namespace WelmeVio.BA.Daemons
{
	public static class BADaemonRemotingConfiguration
	{
		public static void SetupRemotingAsClientWithChannels()
		{
			WelmeVio.Runtime.Remoting.RemotingConfigurationEx.RegisterClientChannel("BADaemons");
		}
	}
}
