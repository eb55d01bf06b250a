/*
 * Checks an execution key and normalizes it: it needs two runs of digits joined by one dot, and
 * parses each part as an int, so "03.007" becomes "3.7".
 */
using System;
using System.Text.RegularExpressions;

namespace WelmeVio.BA.BackupJobs
{
	/// <summary>The key of one execution: "&lt;job key&gt;.&lt;seq&gt;", both whole numbers.</summary>
	public class ExecutionKey
	{
		private string key;

		public ExecutionKey(string key)
		{
			Match match = Regex.Match(key, @"^(\d+)\.(\d+)$");
			if (!match.Success)
				throw new ArgumentException("'" + key + "' is not an execution key of the form <job key>.<seq>.");
			// A part with too many digits for an int makes int.Parse throw OverflowException, not
			// ArgumentException.
			this.key = int.Parse(match.Groups[1].Value) + "." + int.Parse(match.Groups[2].Value);
		}

		public string Key
		{
			get { return key; }
		}
	}
}
