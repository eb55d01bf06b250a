/*
 * Exceptions for a VHD that cannot be used. The non-NTFS subtype lets CombinedVHDMountable switch
 * to its second back end instead of failing.
 */
using System;

using WelmeVio.IO;

namespace MountToolLib
{
	[Serializable]
	public class InvalidVHDException : ApplicationException
	{
		public InvalidVHDException(string message)
			: base(message)
		{ }
		public InvalidVHDException(string message, Exception inner)
			: base(message, inner)
		{ }
	}
}

namespace MountToolLib.Providers.Mountable.VHDMountable
{
	[Serializable]
	public class NonNTFSVHDException : InvalidVHDException
	{
		public NonNTFSVHDException(string message)
			: base(message)
		{ }
		public NonNTFSVHDException(string message, Exception inner)
			: base(message, inner)
		{ }
	}

}
