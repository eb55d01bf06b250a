/*
 * Raised when a user declines a choice, as in multiple-volume selection.
 */
using System;

namespace MountToolLib
{
	[Serializable]
	public class UserCancelledException : ApplicationException
	{
		public UserCancelledException() { }
	}
}
