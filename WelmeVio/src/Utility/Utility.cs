using System;

namespace WelmeVio.Utility
{
	/// <summary>Marks the namespace, which BAExecutor imports.</summary>
	public static class NamespaceMarker
	{
	}
}
