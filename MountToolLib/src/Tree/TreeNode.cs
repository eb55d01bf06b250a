namespace MountToolLib.Tree {
	/// <summary>
	/// Class to represent a node in a <see cref="Tree">Tree</see>.
	/// </summary>
	public class TreeNode<T> where T : TreeNode<T>	{
		private TreeNode<T> parent;
		private TreeNodeList<T> children;
		private T nodeValue;
		/// <summary>
		/// Create a TreeNode with null node value and no parent or children nodes.
		/// </summary>
		public TreeNode() {
			// Null is allowed because the constraint makes T a reference type.
			this.NodeValue = null;
			this.Parent = null;
			this.Children = new TreeNodeList<T>(this);
		}
		/// <summary>
		/// Create a TreeNode with the specified node value, and null parent node and no children node.
		/// </summary>
		/// <param name="NodeValue">The value of this node.</param>
		public TreeNode(T NodeValue) {
			this.NodeValue = NodeValue;
			this.Parent = null;
			this.Children = new TreeNodeList<T>(this);
		}
		/// <summary>
		/// Create a TreeNode with the given node value and a specified parent node, but no children nodes.
		/// </summary>
		/// <param name="NodeValue">The value of this node.</param>
		/// <param name="Parent">The parent node -- should be null if this is the root node</param>
		public TreeNode(T NodeValue, TreeNode<T> Parent) {
			this.NodeValue = NodeValue;
			// Parent is assigned before Children exists, so the parent's list gains this node
			// while this node's own Children is still null.
			this.Parent = Parent;
			this.Children = new TreeNodeList<T>(this);
		}
		/// <summary>
		/// Gets or sets the parent node of this node. 
		/// If this node is the root node, this will be null, and if set to null, this becomes the root node.
		/// If set to a valid node, this node is appended to the children in the parent node (if not already present).
		/// </summary>
		public TreeNode<T> Parent {
			get { return parent; }
			/* set parent node for this node. check for cases: if we've previously had a parent node,
			 * we should remove this from its children. the new parent should get this node appended to its
			 * child nodes (if it's not already a child node) unless it's set to null (this becomes root node)
			 */
			set {
				if (value == parent) // no need to change, we are already parent
					return;
				if (parent != null) // unless we have no parent (parent is null), then remove this from the previous parent childrens
					parent.Children.Remove(this);
				// Detaching from the old parent comes first so the node is never listed under two
				// parents. The Contains check prevents a duplicate entry.
				if (value != null && !value.Children.Contains(this)) // if we're unparenting (making root node), don't bother.
					value.Children.Add(this); // add this node to parent's child nodes unless it's already there
				parent = value; // set the parent node
			}
		}
		/// <summary>
		/// Gets the root node of the mather <see cref="Tree">Tree</see> (read-only).
		/// </summary>
		public TreeNode<T> Root {
			// Walks up one level at a time, so the cost grows with depth. A cycle among parents
			// would never end.
			get {
				TreeNode<T> temp = this;
				// don't need to check if t is null, since that only happens if we call Root on the root node
				while (temp.Parent != null) // check to see if temp is root node by seeing if it has a parent
					temp = temp.Parent; // set temp to its parent node
				return temp;
			}
		}
		/// <summary>
		/// Gets the children nodes of this node (read-only).
		/// </summary>
		public TreeNodeList<T> Children {
			get { return children; }
			private set { children = value; }
		}
		/// <summary>
		/// Gets or sets this node's value.
		/// </summary>
		public T NodeValue {
			get { return nodeValue; }
			set { nodeValue = value; }
		}
	}
}
