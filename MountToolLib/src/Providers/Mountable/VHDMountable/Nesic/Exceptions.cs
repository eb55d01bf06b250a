/*
 * Declares the exception types of the Nesic VHD mounting code, all deriving from NesicException,
 * which derives from Exception and carries only a message. Each class adds only a constructor that
 * takes that message. Callers can catch NesicException to handle any of them, or one subclass for
 * a single case. The classes have no access modifier, so they are internal to the assembly.
 */
using System;

namespace MountToolLib.Providers.Mountable.VHDMountable.Nesic
{
	class NesicException : Exception
	{
		public NesicException(string comment)
			: base(comment)
		{ }
	}

	class OSErrorException : NesicException
	{
		public OSErrorException(string comment)
			: base(comment)
		{ }
	}
	/// <summary>
	/// Within this namespace the plain name means this class, not System.OutOfMemoryException.
	/// </summary>
	class OutOfMemoryException : NesicException
	{
		public OutOfMemoryException(string comment)
			: base(comment)
		{ }
	}
	class VolHeaderBadException : NesicException
	{
		public VolHeaderBadException(string comment)
			: base(comment)
		{ }
	}

	/// <summary>
	/// This shares its name with System.IO.DriveNotFoundException, so code that imports both
	/// namespaces, as MountablePartitionNesic does, names this one in full.
	/// </summary>
	class DriveNotFoundException : NesicException
	{
		public DriveNotFoundException(string comment)
			: base(comment)
		{ }
	}

	class FileOpenException : NesicException
	{
		public FileOpenException(string comment)
			: base(comment)
		{ }
	}
	class VolSizeWrongException : NesicException
	{
		public VolSizeWrongException(string comment)
			: base(comment)
		{ }
	}
	class CompressionNotSupportedException : NesicException
	{
		public CompressionNotSupportedException(string comment)
			: base(comment)
		{ }
	}
	class VolPartTableException : NesicException
	{
		public VolPartTableException(string comment)
			: base(comment)
		{ }
	}
	class VolPartNotFoundException : NesicException
	{
		public VolPartNotFoundException(string comment)
			: base(comment)
		{ }
	}

	class DiskTypeUnsupportedException : NesicException
	{
		public DiskTypeUnsupportedException(string comment)
			: base(comment)
		{ }
	}
	class VolReadingException : NesicException
	{
		public VolReadingException(string comment)
			: base(comment)
		{ }
	}
	class VolWritingException : NesicException
	{
		public VolWritingException(string comment)
			: base(comment)
		{ }
	}

	class InvalidBlockWriteException : NesicException
	{
		public InvalidBlockWriteException(string comment)
			: base(comment)
		{ }
	}

	class DriveInstalledException : NesicException
	{
		public DriveInstalledException(string comment)
			: base(comment)
		{ }
	}
	class DiskTooSmallException : NesicException
	{
		public DiskTooSmallException(string comment)
			: base(comment)
		{ }
	}
	class AccessDeniedException : NesicException
	{
		public AccessDeniedException(string comment)
			: base(comment)
		{ }
	}
	class BadParentException : NesicException
	{
		public BadParentException(string comment)
			: base(comment)
		{ }
	}
	class ParentNotFoundException : NesicException
	{
		public ParentNotFoundException(string comment)
			: base(comment)
		{ }
	}
	class PathNotFoundException : NesicException
	{
		public PathNotFoundException(string comment)
			: base(comment)
		{ }
	}
	/// <summary>
	/// MountablePartitionNesic.GetAvailableDriveLetter throws this when no unreserved drive letter
	/// is left.
	/// </summary>
	class NoMoreFreeDriveLetterException : NesicException
	{
		public NoMoreFreeDriveLetterException(string comment)
			: base(comment)
		{ }
	}
}
