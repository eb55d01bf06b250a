/*
 * Finds mapped network drive letters by running the "net use" command and scanning its text
 * output. GetNetworkDrives calls GetNetUse once and turns each segment that ends in a space plus
 * one character into a DriveLetter.
 */
using System;
using WelmeVio.Commands;
using System.Diagnostics;
using MountToolLib.DiskAPI;
using WelmeVio.IO;

namespace MountToolLib.Providers
{
	/// <summary>
	/// Disk IO helpers.
	/// Includes finding mapped network drive letters.
	/// </summary>
	public class DiskIO
	{
        public static System.Collections.Generic.List<DriveLetter> GetNetworkDrives()
        {
            System.Collections.Generic.List<DriveLetter> driveLetters = new System.Collections.Generic.List<DriveLetter>();
            string useOut = GetNetUse();
            string[] letters = useOut.Split(char.Parse(":"));
            foreach (string line in letters)
            {
                // Keeps a segment only when its last space is second to last, so the text before a
                // colon ends in a single letter; for example "OK           Z" yields 'Z'.
                if (line.LastIndexOf(" ") == line.Length - 2)
                {
                    driveLetters.Add(new DriveLetter(line.Substring(line.Length - 1)[0]));
                }
            }
            return driveLetters;
        }

        private static string GetNetUse()
        {
            Process p = new System.Diagnostics.Process();
            p.StartInfo = new ProcessStartInfo("Net", "Use");
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            // Output is read to the end before WaitForExit, so a full output buffer cannot stall
            // the child process.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Dispose();
            return output;
        }
    }
}
