// Stand-in for COM security (ole32 CoInitializeSecurity), which does not exist off Windows: on
// Windows it sets the process's COM security as a VSS requester needs; elsewhere it does nothing.
using System;
using System.Runtime.InteropServices;

namespace WelmeVio.VSSInterop
{
	public static class ComSecurity
	{
		[DllImport("ole32.dll")]
		private static extern int CoInitializeSecurity(IntPtr securityDescriptor, int authServices, IntPtr authServicesList, IntPtr reserved1, int authenticationLevel, int impersonationLevel, IntPtr authList, int capabilities, IntPtr reserved3);

		private const int RPC_C_AUTHN_LEVEL_PKT_PRIVACY = 6;
		private const int RPC_C_IMP_LEVEL_IMPERSONATE = 3;
		private const int EOAC_NONE = 0;

		public static void InitializeSecurity()
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero, RPC_C_AUTHN_LEVEL_PKT_PRIVACY, RPC_C_IMP_LEVEL_IMPERSONATE, IntPtr.Zero, EOAC_NONE, IntPtr.Zero);
		}
	}
}
