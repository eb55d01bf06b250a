using System;
using System.Collections.Generic;
using System.Reflection;

namespace WelmeVio.Settings
{
	/// <summary>Static [Setting] fields of a class, kept as one table under "Static.&lt;class&gt;".</summary>
	public static class StaticSettings
	{
		/// <summary>
		/// Sets each static [Setting] field that is kept, and the class's localized texts; the others
		/// keep their defaults.
		/// </summary>
		public static void Load(Type type)
		{
			WelmeVio.Globalization.LocalizedSettings.Load(type);
			byte[] data = SettingsBase.Read("Static." + type.FullName);
			if (data == null)
				return;
			Dictionary<string, object> values = (Dictionary<string, object>)SettingsStore.Deserialize(data);
			foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
			{
				object value;
				if (field.IsDefined(typeof(SettingAttribute), false) && values.TryGetValue(field.Name, out value))
					field.SetValue(null, value);
			}
		}
	}
}
