// Stand-in for the Exchange servers and domain controllers that ServerInfo asks. The servers that
// answer are the lines of $WELMEVIO_STUBS/exchange.txt:
//   server <TAB> domain controller <TAB> version <TAB> organization <TAB> site
// Any other server, or one asked through another domain controller, does not answer.
using System;
using System.IO;

namespace WelmeVio.Stubs
{
	public static class ExchangeHost
	{
		/// <summary>The server's version, organization and site.</summary>
		public static string[] Query(string server, string domainController)
		{
			string file = Path.Combine(StandInState.Folder, "exchange.txt");
			if (File.Exists(file))
			{
				foreach (string line in File.ReadAllLines(file))
				{
					string[] row = line.Split('\t');
					if (row.Length >= 5 && string.Equals(row[0], server, StringComparison.OrdinalIgnoreCase) && string.Equals(row[1], domainController, StringComparison.OrdinalIgnoreCase))
						return new string[] { row[2], row[3], row[4] };
				}
			}
			throw new InvalidOperationException("The Exchange server " + server + " cannot be contacted.");
		}
	}
}
