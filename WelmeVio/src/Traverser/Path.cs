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
