using System;

namespace WelmeVio.BA.IO.DirectoryPicker
{
	public class DPTreeView
	{
		/// <summary>A selected path on this machine.</summary>
		[Serializable]
		public class PathInfo
		{
			private string path;

			public PathInfo(string path)
			{
				this.path = path;
			}

			public string Path
			{
				get { return path; }
			}
		}
	}
}
