using System;

namespace WelmeVio.CortexLib
{
	/// <summary>Text that goes with an enum member or a class, such as the name of a Windows service.</summary>
	[AttributeUsage(AttributeTargets.All)]
	public class DescriptionAttribute : Attribute
	{
		private string description;

		public DescriptionAttribute(string description)
		{
			this.description = description;
		}

		public string Description
		{
			get { return description; }
		}
	}
}

namespace WelmeVio.Exceptions
{
	/// <summary>Marks the namespace, which the tape library imports.</summary>
	public static class NamespaceMarker
	{
	}
}

namespace WelmeVio.Compress.API
{
	/// <summary>Marks the namespace, which the tape library imports.</summary>
	public static class NamespaceMarker
	{
	}
}
