namespace MountToolLib.Tree
{
	/// <summary>
	/// Class to represent a Tree with any number of children at each node.
	/// </summary>
	public class Tree<T> : TreeNode<T> where T : TreeNode<T> {
		/// <summary>
		/// Create a tree without a root node value
		/// </summary>
		public Tree() : base() {}
		/// <summary>
		/// Create a tree with a specified root node value
		/// </summary>
		/// <param name="RootNodeValue">Value of the root node</param>
		public Tree(T RootNodeValue) : base(RootNodeValue) {}
	}
}
