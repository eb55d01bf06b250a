// Stand-in for the old version's installation: its COM server "BASettings.clsGlobals" (which
// Microsoft.VisualBasic's CreateObject makes here) and its registration. The install folder is the
// folder of the DLL registered for the class, as the registry gives it; the settings are the
// lines "name=value" of settings.txt in that folder, where \x01 and \x02 stand for those
// characters. The same folder holds the jobs' selection files and scripts.
//   mono Stubs.exe register-v3 <install folder>   registers the class for that folder
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WelmeVio.Stubs.V3
{
	[ComVisible(true)]
	[ProgId("BASettings.clsGlobals")]
	public class clsGlobals
	{
		private const string ClassKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\BASettings.clsGlobals\CLSID";
		private const string Clsid = "{0E5B4C51-7A1F-4C33-9A52-6B0D2E8C4F10}";

		private Dictionary<string, string> values = new Dictionary<string, string>();

		public clsGlobals()
		{
			string clsid = (string)Registry.GetValue(ClassKey, "", null);
			string server = (string)Registry.GetValue(@"HKEY_CLASSES_ROOT\CLSID\" + clsid + @"\InprocServer32", "", null);
			if (string.IsNullOrEmpty(server))
				throw new COMException("Class not registered: BASettings.clsGlobals");
			foreach (string line in File.ReadAllLines(Path.Combine(Path.GetDirectoryName(server), "settings.txt")))
			{
				int eq = line.IndexOf('=');
				if (eq > 0)
					values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Replace(@"\x01", "\x01").Replace(@"\x02", "\x02");
			}
		}

		/// <summary>The named setting, or null when it is not set.</summary>
		public string GetValue(string name)
		{
			string value;
			return values.TryGetValue(name, out value) ? value : null;
		}

		/// <summary>Registers the class with its DLL in <c>installFolder</c>, as installing it did.</summary>
		public static void Register(string installFolder)
		{
			Registry.SetValue(ClassKey, "", Clsid);
			Registry.SetValue(@"HKEY_CLASSES_ROOT\CLSID\" + Clsid + @"\InprocServer32", "", Path.Combine(Path.GetFullPath(installFolder), "BASettings.dll"));
		}

		public static int Main(string[] args)
		{
			if (args.Length != 2 || args[0] != "register-v3")
			{
				Console.WriteLine("Usage: Stubs register-v3 <install folder>");
				return 1;
			}
			Register(args[1]);
			Console.WriteLine("BASettings.clsGlobals registered in {0}", Path.GetFullPath(args[1]));
			return 0;
		}
	}
}
