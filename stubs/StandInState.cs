// The one folder where the stand-ins keep their state: WELMEVIO_STUBS names it.
using System;
using System.IO;

namespace WelmeVio.Stubs
{
	public static class StandInState
	{
		public static string Folder
		{
			get
			{
				string folder = Environment.GetEnvironmentVariable("WELMEVIO_STUBS");
				if (string.IsNullOrEmpty(folder))
					folder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelmeVio"), "stubs");
				return folder;
			}
		}
	}
}
