using System;

namespace WelmeVio.BA.IO.DirectoryPicker
{
	public class DPTreeView
	{
		/// <summary>A selected path: on this machine, or relative to a network path.</summary>
		[Serializable]
		public class PathInfo
		{
			private string path;
			private string networkPathKey;

			public PathInfo(string path)
			{
				this.path = path;
			}

			/// <summary>A path relative to a global network path.</summary>
			public PathInfo(string relativePath, string networkPathKey)
			{
				this.path = relativePath;
				this.networkPathKey = networkPathKey;
			}

			public string NetworkPathKey
			{
				get { return networkPathKey; }
			}

			public string Path
			{
				get { return path; }
			}
		}
	}
}
