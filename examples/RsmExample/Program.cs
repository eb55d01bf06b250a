using System;
using WelmeVio.RSM;

namespace RsmExample
{
	/// <summary>
	/// Lists the tape drives, shows the tape in the first that holds one and its pool, then dismounts it, mounts it
	/// again, frees it and ejects it, printing the code each returns.
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			TapeDrive[] drives = TapeDrive.GetTapeDrives();
			foreach (TapeDrive listed in drives)
				Console.WriteLine("Tape drive: {0}", listed);
			if (drives.Length == 0)
				return 1;

			// The first drive that holds a tape; an empty drive gives the library's message.
			TapeDrive drive = null;
			Tape tape = null;
			foreach (TapeDrive listed in drives)
			{
				try
				{
					tape = listed.GetTapeInDrive();
					drive = listed;
					break;
				}
				catch (WelmeVio.RSM.Exceptions.RSMNoTapeInDriveException ex)
				{
					Console.WriteLine("{0}: {1}", listed, ex.Message);
				}
			}
			if (tape == null)
				return 1;
			Console.WriteLine("Tape in drive: {0}, pool {1} ({2})", tape.Name, tape.GetShortMediaPoolName(), tape.GetFullMediaPoolName());
			Guid logicalMedia = tape.GetLogicalMedia()[0];

			Console.WriteLine("Dismount: {0}", drive.Dismount());
			Console.WriteLine("Mount: {0}", new RSMWrapper(true).Mount(logicalMedia, drive.Guid));
			Console.WriteLine("Free: {0}, now in pool {1}", tape.Free(5000), new Tape(tape.Guid).GetFullMediaPoolName());
			Console.WriteLine("Eject: {0}", tape.Eject());
			return 0;
		}
	}
}
