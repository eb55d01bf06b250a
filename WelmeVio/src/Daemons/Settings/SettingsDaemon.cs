using System;
using WelmeVio.Commands;
using WelmeVio.Daemons.Settings.Configuration;
using WelmeVio.Settings;

namespace WelmeVio.Daemons.Settings.Configuration
{
	/// <summary>Keeps settings, as serialized bytes under their keys, in the data folder.</summary>
	public class SettingsCommandDaemon : CommandDaemon
	{
		public static SettingsCommandDaemon CreateInstance()
		{
			return new SettingsCommandDaemon();
		}
	}
}

namespace WelmeVio.Daemons.Settings
{
	public static class SettingsDaemonProxy
	{
		#region Commands

		[Serializable]
		private class SettingsCommand : Command
		{
			private string key;
			private byte[] data;
			private bool save;

			public SettingsCommand(string key, byte[] data, bool save)
			{
				this.key = key;
				this.data = data;
				this.save = save;
			}

			public override string DaemonName
			{
				get { return typeof(SettingsCommandDaemon).Name; }
			}

			/// <summary>Saves, loads, or (with no key) only answers.</summary>
			public override object Execute(CommandDaemon daemon)
			{
				if (key == null)
					return null;
				if (!save)
					return SettingsStore.Read(key);
				SettingsStore.Write(key, data);
				return null;
			}
		}

		#endregion

		private static ICommandInvoker invoker;

		/// <summary>Points the proxy at a settings daemon; <c>verify</c> checks at once that it answers.</summary>
		public static void SetInstance(ICommandInvoker commandInvoker, bool verify)
		{
			invoker = commandInvoker;
			if (verify)
				invoker.Invoke(new SettingsCommand(null, null, false));
		}

		internal static byte[] Load(string key)
		{
			return (byte[])invoker.Invoke(new SettingsCommand(key, null, false));
		}

		internal static void Save(string key, byte[] data)
		{
			invoker.Invoke(new SettingsCommand(key, data, true));
		}
	}
}
