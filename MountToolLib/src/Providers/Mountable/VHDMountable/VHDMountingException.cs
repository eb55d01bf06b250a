/*
 * An exception for failures while mounting a VHD, carrying a message and, optionally, the
 * exception that caused it.
 */
using System;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
	[Serializable]
	public class VHDMountingException : ApplicationException
	{
		public VHDMountingException(string message) : base(message)
		{
		}

		public VHDMountingException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
