/*
 * Drives the system diskpart tool with a temporary script file to check a disk, or bring it
 * online, by disk index. Each call writes a three-line script to a temp file and runs diskpart on
 * it without a window. It waits up to 15 seconds and deletes the script afterwards.
 */
using System;
using System.IO;
using WelmeVio.Technical;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
	[Serializable]
	public class DiskPart
	{
		/// <summary>
		/// Runs a diskpart script and reports whether a status line reads Online. It waits at most
		/// 15 s, then ends diskpart, and output without such a line gives false.
		/// </summary>
		public static bool IsDiskOnline(int diskIndex)
		{
			string tempFileName = Path.GetTempFileName();
			using (StreamWriter sw = new StreamWriter(tempFileName, false))
			{
				sw.WriteLine("select disk {0}", diskIndex);
				sw.WriteLine("detail disk");
				sw.WriteLine("exit");
			}

			System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("diskpart", @"/s """ + tempFileName + "\"");
			psi.CreateNoWindow = true;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;

			using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
			{
				if (!p.WaitForExit(15 * 1000))
					p.Kill();
				// The script is deleted once diskpart has exited or been killed. Output lines are
				// then scanned until one contains both words.
				File.Delete(tempFileName);
				string line;
				while (true)
				{
					line = p.StandardOutput.ReadLine();
					if (line == null) return false;
					if (line.Contains("Status") && line.Contains("Online")) return true;
				}
			}
		}

		/// <summary>
		/// Waits up to 15 s without reading the output, so success is not reported to the caller.
		/// </summary>
		public static void MakeDiskOnline(int diskIndex)
		{
			string tempFileName = Path.GetTempFileName();
			using (StreamWriter sw = new StreamWriter(tempFileName, false))
			{
				sw.WriteLine("select disk {0}", diskIndex);
				sw.WriteLine("online disk");
				sw.WriteLine("exit");
			}

			System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("diskpart", @"/s """ + tempFileName + "\"");
			psi.CreateNoWindow = true;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;

			using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
			{
				p.WaitForExit(15 * 1000);
			}
			File.Delete(tempFileName);
		}
	}
}
