using System;

namespace WelmeVio.BA.BackupSchemes.Fixed
{
	/// <summary>Keeps only the most recent full backup.</summary>
	[Serializable]
	public class FixedMostRecentFull : BackupScheme
	{
	}
}
