using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelmeVio.Settings;
using WelmeVio.UserId;

namespace WelmeVio.BA.GlobalSelections
{
	/// <summary>An entry of a global list, named by a key of its own.</summary>
	[Serializable]
	public abstract class GlobalListEntry
	{
		private string key = Guid.NewGuid().ToString();

		public string Key
		{
			get { return key; }
		}
	}

	/// <summary>An entry that is an address: of a machine, a printer or a mailbox.</summary>
	[Serializable]
	public abstract class AddressEntry : GlobalListEntry
	{
		private string address;

		protected AddressEntry(string address)
		{
			this.address = address;
		}

		public string Address
		{
			get { return address; }
		}
	}

	/// <summary>A list shared by every job, kept as settings.</summary>
	[Serializable]
	public abstract class GlobalList<T> : SettingsBase
	{
		[Setting]
		private List<T> list = new List<T>();

		protected GlobalList()
		{
		}

		protected GlobalList(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public List<T> List
		{
			get { return list; }
		}

		public void Add(T entry)
		{
			list.Add(entry);
		}

		public void SaveMe()
		{
			SaveSettings();
		}

		/// <summary>The one instance of a list, loaded on first use.</summary>
		protected static L Loaded<L>(ref L instance) where L : GlobalList<T>
		{
			if (instance == null)
			{
				instance = (L)Activator.CreateInstance(typeof(L), true);
				instance.LoadSettings();
			}
			return instance;
		}
	}

	/// <summary>A network share, reached through a drive letter ("" when none) and a logon.</summary>
	[Serializable]
	public class NetworkPath : GlobalListEntry
	{
		private string uncPath;
		private string driveLetter;
		private LogonUPD logon;

		public NetworkPath(string uncPath, string driveLetter, LogonUPD logon)
		{
			this.uncPath = uncPath;
			this.driveLetter = driveLetter;
			this.logon = logon;
		}

		public NetworkPath(string uncPath, LogonUPD logon) : this(uncPath, "", logon)
		{
		}

		public string UNCPath
		{
			get { return uncPath; }
		}

		public string DriveLetter
		{
			get { return driveLetter; }
		}

		public LogonUPD Logon
		{
			get { return logon; }
		}
	}

	/// <summary>The known network paths, in the order they were added; each addition is saved.</summary>
	[Serializable]
	public class GlobalSelections : GlobalList<NetworkPath>
	{
		private static GlobalSelections instance;

		private GlobalSelections()
		{
		}

		protected GlobalSelections(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public static GlobalSelections Instance
		{
			get { return Loaded(ref instance); }
		}

		public static IEnumerable<NetworkPath> GlobalNetworkPathList
		{
			get { return Instance.List; }
		}

		public void AddNetworkPath(NetworkPath path)
		{
			Add(path);
			SaveMe();
		}
	}
}
