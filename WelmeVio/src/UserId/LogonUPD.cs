using System;

namespace WelmeVio.UserId
{
	/// <summary>A logon: a user, password and domain, or the default identity.</summary>
	[Serializable]
	public class LogonUPD
	{
		private bool useDefault;
		private string user;
		private string password;
		private string domain;

		/// <summary>
		/// Sets only the flag; user, password and domain stay null.
		/// </summary>
		public LogonUPD(bool useDefault)
		{
			this.useDefault = useDefault;
		}

		/// <summary>
		/// UseDefault stays false with explicit credentials.
		/// </summary>
		public LogonUPD(string user, string password, string domain)
		{
			this.user = user;
			this.password = password;
			this.domain = domain;
		}

		public bool UseDefault
		{
			get { return useDefault; }
		}

		public string User
		{
			get { return user; }
		}

		public string Password
		{
			get { return password; }
		}

		public string Domain
		{
			get { return domain; }
		}
	}
}
