/*
 * Exception reporting that a target is taken, carrying the mountable already holding it.
 */
using System;

namespace MountToolLib
{
	[Serializable]
	public class AlreadyMountedException : ApplicationException
	{
		public readonly IMountable ExistingMountable;
		public AlreadyMountedException(IMountable existingMountable)
		{
			this.ExistingMountable = existingMountable;
		}
	}
}
