using System.Collections.Generic;

namespace MountToolLib.Tree
{
    /// <summary>
    ///  represents a list of children of a tree node. Objects are <b>TreeNodes</b> 
    ///  whose parent is set to the owner of this list when they are added.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class TreeNodeList<T> : List<TreeNode<T>> where T : TreeNode<T>
    {
        public TreeNode<T> Parent;

        public TreeNodeList(TreeNode<T> Parent)
        {
            this.Parent = Parent;
        }

        /// <summary>
        /// Sets the node's Parent to this list's owner. This hides List.Add rather than overriding
        /// it, so adding through a List&lt;TreeNode&lt;T&gt;&gt; reference skips the parent
        /// assignment.
        /// </summary>
        public TreeNode<T> Add(TreeNode<T> Node)
        {
            base.Add(Node);
            Node.Parent = Parent;
            return Node;
        }

        public TreeNode<T> Add(T Value)
        {
            return Add(new TreeNode<T>(Value));
        }

        public override string ToString()
        {
            return "Count=" + this.Count.ToString();
        }
    }
}
