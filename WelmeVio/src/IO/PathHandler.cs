using System;

namespace WelmeVio.IO
{
	/// <summary>Windows path strings, split at '\' (and '/') whatever the system.</summary>
	public static class PathHandler
	{
		private static readonly char[] separators = new char[] { '\\', '/' };

		/// <summary>"\\server\share\dir\file" gives "\\server\share".</summary>
		public static string GetRootUNCShare(string path)
		{
			int server = path.IndexOfAny(separators, 2);
			if (server < 0)
				return path;
			int share = path.IndexOfAny(separators, server + 1);
			return share < 0 ? path : path.Substring(0, share);
		}

		/// <summary>The folder part, without a trailing separator.</summary>
		public static string GetDirectoryPathFromFilePath(string path)
		{
			int last = path.LastIndexOfAny(separators);
			return last < 0 ? "" : path.Substring(0, last);
		}

		public static string GetFileNameFromFullPath(string path)
		{
			return path.Substring(path.LastIndexOfAny(separators) + 1);
		}
	}
}
