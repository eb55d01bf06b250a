using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace WelmeVio.Globalization
{
	/// <summary>Marks a static string field that holds text shown to the user.</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class LocalizedSettingAttribute : Attribute
	{
	}

	/// <summary>
	/// Translations live in the data folder as Localization/&lt;culture&gt;/&lt;class&gt;.txt, one
	/// "field=text" a line ("\n" for a line break). A field with no translation keeps its default.
	/// </summary>
	public static class LocalizedSettings
	{
		public static void Load(Type type)
		{
			string file = Path.Combine(Path.Combine(Path.Combine(WelmeVio.Settings.SettingsStore.Folder, "Localization"), CultureInfo.CurrentUICulture.Name), type.FullName + ".txt");
			if (!File.Exists(file))
				return;
			foreach (string line in File.ReadAllLines(file))
			{
				int eq = line.IndexOf('=');
				if (eq <= 0)
					continue;
				FieldInfo field = type.GetField(line.Substring(0, eq), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				if (field != null && field.IsDefined(typeof(LocalizedSettingAttribute), false))
					field.SetValue(null, line.Substring(eq + 1).Replace("\\n", "\n"));
			}
		}
	}
}
