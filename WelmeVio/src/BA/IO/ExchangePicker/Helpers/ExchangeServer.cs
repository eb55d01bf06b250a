using System;
using WelmeVio.SupportedApplications;
using WelmeVio.UserId;

namespace WelmeVio.BA.IO.ExchangePicker.Helpers
{
	/// <summary>An Exchange server with the logon used to reach it.</summary>
	[Serializable]
	public class ExchangeServer
	{
		private ServerInfo serverInfo;
		private LogonUPD logon;

		public ExchangeServer(ServerInfo serverInfo, LogonUPD logon)
		{
			this.serverInfo = serverInfo;
			this.logon = logon;
		}

		public ServerInfo ServerInfo
		{
			get { return serverInfo; }
		}
	}
}
