// Stand-in for the RSM command-line tool. Only what the library runs is done:
//   RSM Eject /pf"<media name>"   ejects the named media (taken out of the library: offline)
// on the same model as the Calls stand-in. Exit code 0 on success.
using System;

namespace WelmeVio.Stubs.Rsm
{
	public static class RsmTool
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2 || !args[0].Equals("Eject", StringComparison.OrdinalIgnoreCase) || !args[1].StartsWith("/pf", StringComparison.OrdinalIgnoreCase))
			{
				Console.WriteLine("Usage: RSM Eject /pf\"<media name>\"");
				return 1;
			}
			string name = args[1].Substring(3).Trim('"');
			int result = RsmModel.Update(delegate(RsmModel model)
			{
				RsmObject media = model.All("Media").Find(delegate(RsmObject o) { return o.Name == name; });
				if (media == null)
					return RsmModel.NotFound;
				Guid request;
				return model.Eject(media, out request);
			});
			if (result != RsmModel.Success)
				Console.WriteLine("The media \"{0}\" could not be ejected: error {1}.", name, result);
			return result == RsmModel.Success ? 0 : 1;
		}
	}
}
