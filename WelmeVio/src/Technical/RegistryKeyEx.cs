using System;
using Microsoft.Win32;

namespace WelmeVio.Technical
{
	public static class RegistryKeyEx
	{
		/// <summary>The string value under the key of that hive, or null when either is missing.</summary>
		public static string GetStringValue(RegistryHive hive, string keyPath, string valueName)
		{
			using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
			using (RegistryKey key = root.OpenSubKey(keyPath))
			{
				return key == null ? null : key.GetValue(valueName) as string;
			}
		}
	}
}

namespace WelmeVio.Win32
{
	/// <summary>Marks the namespace, which the VHD mountables import.</summary>
	public static class NamespaceMarker
	{
	}
}
