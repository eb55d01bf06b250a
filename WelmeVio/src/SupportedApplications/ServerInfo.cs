using System;
using WelmeVio.UserId;

namespace WelmeVio.SupportedApplications
{
	public enum ServerType
	{
		Unknown,
		Exchange
	}

	/// <summary>What is known of an Exchange server.</summary>
	[Serializable]
	public class ServerInfo
	{
		private string serverName;
		private ServerType type;
		private string version;
		private string organization;
		private string domainController;
		private string site;

		/// <summary>Asks the Exchange server, through the domain controller, what it is; throws when it does not answer.</summary>
		public ServerInfo(string exchangeServer, string domainController, LogonUPD logon)
		{
			// Query throws before any field is set when the server does not answer; its answer
			// holds version, organization and site, in that order.
			string[] answer = WelmeVio.Stubs.ExchangeHost.Query(exchangeServer, domainController);
			this.serverName = exchangeServer;
			this.type = ServerType.Exchange;
			this.version = answer[0];
			this.organization = answer[1];
			this.domainController = domainController;
			this.site = answer[2];
		}

		/// <summary>
		/// Takes the values as given, with no query and no checks.
		/// </summary>
		public ServerInfo(string serverName, ServerType type, string version, string organization, string domainController, string site)
		{
			this.serverName = serverName;
			this.type = type;
			this.version = version;
			this.organization = organization;
			this.domainController = domainController;
			this.site = site;
		}

		public string ServerName
		{
			get { return serverName; }
		}

		public ServerType Type
		{
			get { return type; }
		}
	}
}
