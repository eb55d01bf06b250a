/*
 * Holds the outgoing mail server's connection settings, with each persisted field marked [Setting]
 * for SettingsBase. The constructor is private, so outside code gets an instance from
 * CreateInstanceUsingSavedSettings or from deserialization. The factory starts from the field
 * defaults (port 25, plain SMTP, empty strings) and then loads the saved values. After changing
 * properties, callers call SaveSettings.
 */
using System;
using System.Runtime.Serialization;
using WelmeVio.Settings;

namespace WelmeVio.Web.Mail
{
	public enum ConnectionType
	{
		SMTP,
		SMTPorESMTP,
		SocketsSend,
		SocketsTwoWay
	}

	public enum MailContentType
	{
		TextOnly,
		Html
	}

	/// <summary>
	/// Serializable so that it can be held in the server's fromAddress setting.
	/// </summary>
	[Serializable]
	public class MailAddress
	{
		private string name = "";
		private string emailAddress = "";

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string EmailAddress
		{
			get { return emailAddress; }
			set { emailAddress = value; }
		}
	}

	/// <summary>The outgoing mail server's settings.</summary>
	[Serializable]
	public class MailServer : SettingsBase
	{
		[Setting]
		private bool enabled;
		[Setting]
		private string serverName = "";
		[Setting]
		private int serverPort = 25;
		[Setting]
		private string username = "";
		[Setting]
		private string password = "";
		[Setting]
		private ConnectionType connectionType = ConnectionType.SMTP;
		[Setting]
		private MailAddress fromAddress = new MailAddress();

		private MailServer()
		{
		}

		/// <summary>
		/// Hands the serialized data to SettingsBase's matching constructor; this class reads
		/// nothing from it itself.
		/// </summary>
		protected MailServer(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public static MailServer CreateInstanceUsingSavedSettings()
		{
			MailServer server = new MailServer();
			// LoadSettings runs after the field initializers, so whatever it loads replaces those
			// defaults.
			server.LoadSettings();
			return server;
		}

		public bool Enabled
		{
			get { return enabled; }
			set { enabled = value; }
		}

		public string ServerName
		{
			get { return serverName; }
			set { serverName = value; }
		}

		public int ServerPort
		{
			get { return serverPort; }
			set { serverPort = value; }
		}

		public string Username
		{
			get { return username; }
			set { username = value; }
		}

		public string Password
		{
			get { return password; }
			set { password = value; }
		}

		public ConnectionType ConnectionType
		{
			get { return connectionType; }
			set { connectionType = value; }
		}

		public MailAddress FromAddress
		{
			// There is no setter, so callers edit the returned MailAddress in place.
			get { return fromAddress; }
		}

		/// <summary>
		/// Hides the base method with new and forwards to it unchanged.
		/// </summary>
		public new void SaveSettings()
		{
			base.SaveSettings();
		}
	}
}
