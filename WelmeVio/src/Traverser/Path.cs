using System;

namespace WelmeVio.Traverser
{
	/// <summary>A path as the user or the code wrote it, compared by value.</summary>
	[Serializable]
	public class Path
	{
		#region Fields

		public static readonly Path Empty = new Path("");

		private string logicalPath;

		#endregion

		#region Instance

		public Path(string path)
		{
			this.logicalPath = path ?? "";
		}

		#endregion

		#region Properties

		public string LogicalPath
		{
			get { return logicalPath; }
		}

		/// <summary>The path below its volume root: "C:\dir\x", "\\srv\share\dir\x" and "/dir/x" give "dir\x" (or "dir/x").</summary>
		public Path PathWithoutVolumeRoot
		{
			get
			{
				string path = logicalPath;
				if (path.Length >= 2 && path[1] == ':')
					path = path.Substring(2);
				else if (path.StartsWith("\\\\"))
				{
					int share = path.IndexOf('\\', path.IndexOf('\\', 2) + 1);
					path = share < 0 ? "" : path.Substring(share);
				}
				return new Path(path.TrimStart('\\', '/'));
			}
		}

		#endregion

		#region Instance Methods

		public override bool Equals(object obj)
		{
			Path other = obj as Path;
			return other != null && other.logicalPath == logicalPath;
		}

		public override int GetHashCode()
		{
			return logicalPath.GetHashCode();
		}

		public override string ToString()
		{
			return logicalPath;
		}

		#endregion
	}
}
