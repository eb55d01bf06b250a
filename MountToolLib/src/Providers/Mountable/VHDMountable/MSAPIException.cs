/*
 * Exception carrying an error code and description beside its message, formatted as Open failed.
 * Error#2 - not found. CombinedVHDMountable falls back on it.
 */
using System;

using WelmeVio.IO;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
	[Serializable]
	public class MSAPIException : ApplicationException
	{
		public readonly uint ErrorCode;
		public readonly string ErrorDescription;

		public MSAPIException(string message, uint errorCode, string errorDescription)
			: base(String.Format("{0}. Error#{1} - {2}", message, errorCode, errorDescription))
		{
			this.ErrorCode = errorCode;
			this.ErrorDescription = errorDescription;
		}
	}
}
