using System;
using System.IO;
using System.Diagnostics;

namespace MountToolLib
{
	/// <summary>
	/// Opens a mounted path for browsing.
	/// </summary>
	public class ExploreMounted
	{
		public void Browse(string PathToBrowse)
		{
			// Important to use the version already installed on the OS instead of the one in the root of the System Disk
			// When using Win 10 explorer.exe in the root of the drive caused a crash.
			const string EXPLORER_EXE = "explorer.exe";
			string sysDir = Environment.SystemDirectory;
			// Checks the system directory and its parent, e.g. "C:\Windows\System32" and
			// "C:\Windows". The trailing backslash is trimmed so that the parent is found.
			if (File.Exists(Path.Combine(sysDir, EXPLORER_EXE)) 
				|| File.Exists(Path.Combine(Path.GetDirectoryName(sysDir.TrimEnd('\\')), EXPLORER_EXE)))
			{
				Process.Start(EXPLORER_EXE, PathToBrowse);
				return;
			}

			Process p = new Process();
			p.StartInfo.UseShellExecute = false;
			p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
			p.StartInfo.FileName = "cmd ";
			p.StartInfo.RedirectStandardOutput = false;
			// "Z:\" becomes "Z:", which cmd runs as a switch to that drive, and /k keeps the
			// window open.
			string s = @"/k " + PathToBrowse.TrimEnd('\\');
			p.StartInfo.Arguments = s;
			p.Start();
		}
	}
}
