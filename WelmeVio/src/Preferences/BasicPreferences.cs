/*
 * One shared object holding the user name, password and domain in fields marked [Setting]. The
 * first GetInstance creates it and fills it through LoadSettings. Later calls return that same
 * object, and SaveSettings writes it back.
 */
using System;
using System.Runtime.Serialization;
using WelmeVio.Settings;

namespace WelmeVio.Preferences
{
	/// <summary>The backup identity, one instance, kept as settings.</summary>
	[Serializable]
	public class BasicPreferences : SettingsBase
	{
		private static BasicPreferences instance;

		[Setting]
		private string userName;
		[Setting]
		private string userPassword;
		[Setting]
		private string userDomain;

		private BasicPreferences()
		{
		}

		/// <summary>
		/// Serialization constructor that hands the stream to the base class.
		/// </summary>
		protected BasicPreferences(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public static BasicPreferences GetInstance()
		{
			if (instance == null)
			{
				instance = new BasicPreferences();
				instance.LoadSettings();
			}
			return instance;
		}

		public string UserName
		{
			get { return userName; }
			set { userName = value; }
		}

		public string UserPassword
		{
			get { return userPassword; }
			set { userPassword = value; }
		}

		public string UserDomain
		{
			get { return userDomain; }
			set { userDomain = value; }
		}

		/// <summary>
		/// Hides the inherited SaveSettings with new and only forwards to it.
		/// </summary>
		public new void SaveSettings()
		{
			base.SaveSettings();
		}
	}
}
