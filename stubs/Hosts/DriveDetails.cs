// Stand-in for the optical burner drives (IMAPI). The drives are the lines of
// $WELMEVIO_STUBS/burners.txt:  letter <TAB> description <TAB> speeds in KB/s, comma-separated
using System;
using System.Collections.Generic;
using System.IO;
using WelmeVio.Stubs;

namespace WelmeVio.Burner
{
	[Serializable]
	public class BurnSpeed
	{
		private int kbPerSec;

		public BurnSpeed(int kbPerSec)
		{
			this.kbPerSec = kbPerSec;
		}

		public int KBperSec
		{
			get { return kbPerSec; }
		}
	}

	public class DriveDetails
	{
		private char letter;
		private string description;
		private BurnSpeed[] burnSpeeds;

		private DriveDetails(string[] row)
		{
			letter = row[0][0];
			description = row[1];
			List<BurnSpeed> speeds = new List<BurnSpeed>();
			foreach (string speed in row[2].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
				speeds.Add(new BurnSpeed(int.Parse(speed.Trim())));
			burnSpeeds = speeds.ToArray();
		}

		public static DriveDetails[] GetDrives()
		{
			List<DriveDetails> drives = new List<DriveDetails>();
			string file = Path.Combine(StandInState.Folder, "burners.txt");
			if (File.Exists(file))
			{
				foreach (string line in File.ReadAllLines(file))
				{
					string[] row = line.Split('\t');
					if (row.Length >= 3 && row[0].Length > 0)
						drives.Add(new DriveDetails(row));
				}
			}
			return drives.ToArray();
		}

		public char Letter
		{
			get { return letter; }
		}

		public string Description
		{
			get { return description; }
		}

		public BurnSpeed[] BurnSpeeds
		{
			get { return burnSpeeds; }
		}
	}
}
