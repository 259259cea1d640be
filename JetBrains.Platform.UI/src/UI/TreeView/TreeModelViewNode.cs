/*
 * A tree-list node that can reach its owning TreeModelView and its model node, and can collect
 * matching descendants after making the view build them. It also carries an AlwaysExpanded flag
 * and a valid flag that can only be cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.XtraTreeList.Nodes;
using JetBrains.Annotations;
using JetBrains.TreeModels;

namespace JetBrains.UI.TreeView
{
	public class TreeModelViewNode : TreeListNode
	{
		public TreeModelViewNode(int id, TreeListNodes owner)
			: base(id, owner)
		{
		}

    public TreeModelView TreeModelView
    {
			// The cast assumes the node belongs to a TreeModelView.
			get { return (TreeModelView) TreeList; }
		}

		public bool AlwaysExpanded { get; set; }
    
		[CanBeNull]
		public TreeModelNode ToModel()
		{
			return TreeModelView.ViewToModel(this);
		}

		public IList<TreeModelViewNode> GetDescendants(Func<TreeModelViewNode, bool> predicate)
		{
			List<TreeModelViewNode> result = new List<TreeModelViewNode>();
			// The whole subtree is built first so the walk below sees every descendant; the node
			// itself is never tested by the predicate.
			TreeModelView.EnsureDescendants(this);
			PopulateDescendants(result, Nodes, predicate);
			return result;
		}

		static void PopulateDescendants(ICollection<TreeModelViewNode> descendants, TreeListNodes nodes, Func<TreeModelViewNode, bool> predicate)
		{
			foreach (TreeModelViewNode node in nodes.Cast<TreeModelViewNode>())
			{
				if (predicate(node))
					descendants.Add(node);
				if (node.HasChildren)
					PopulateDescendants(descendants, node.Nodes, predicate);
			}
		}

		public object GetCellValue(TreeModelViewColumn column)
		{
			return GetValue(column);
		}

		public override string ToString()
		{
			return TreeModelViewDumper.NodeToString(this);
		}

		bool myValid = true;

		public bool Valid
		{
			get { return myValid; }
		}

		/// <summary>
		/// Once cleared, Valid has no way back to true.
		/// </summary>
		public void Invalidate()
		{
			myValid = false;
		}
	}
}
