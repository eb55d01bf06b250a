using System;

namespace WelmeVio.SupportedApplications
{
	/// <summary>What this process runs on.</summary>
	public class WindowsInfo
	{
		private static readonly WindowsInfo instance = new WindowsInfo();

		public static WindowsInfo Instance
		{
			get { return instance; }
		}

		/// <summary>Whether this process is 64-bit, so 64-bit native libraries are the ones it loads.</summary>
		public bool Is64Bit
		{
			get { return IntPtr.Size == 8; }
		}
	}
}
