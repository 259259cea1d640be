/*
 * Holds nodes that were removed from the tree but not detached, so they can be hidden, reused, or
 * removed in one batch. Add marks a node and its whole subtree as filtered and indexes each node
 * under its parent. Alloc takes one back for the same parent, and Flush detaches them all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DevExpress.XtraTreeList.Nodes;
using JetBrains.Util;

namespace JetBrains.UI.AbstractTreeBuilder.DevExpressTree
{
  internal class NodePool
  {
    private readonly DevExpressTreeControl myTreeControl;

    public NodePool(DevExpressTreeControl treeControl)
    {
      myTreeControl = treeControl;
    }

    private HashSet<DevExpressTreeNode> myNodes = new HashSet<DevExpressTreeNode>();
    private readonly OneToSetMap<IAbstractTreeNode, DevExpressTreeNode> myChildren = new OneToSetMap<IAbstractTreeNode, DevExpressTreeNode>();

    public void Add(DevExpressTreeNode node)
    {
      myNodes.Add(node);
      if (node.Parent != null)
        myChildren.Add(node.Parent, node);

      foreach (TreeListNode tln in node.Nodes)
        Add((DevExpressTreeNode) tln);
    }

    public bool IsFiltered(DevExpressTreeNode node)
    {
      return myNodes.Contains(node);
    }

    /// <summary>
    /// Returns one pooled child of parent, reset and no longer filtered, or null when the parent
    /// has none; the loop exits on its first item.
    /// </summary>
    public DevExpressTreeNode Alloc(DevExpressTreeNode parent)
    {
      if (!myChildren.ContainsKey(parent))
        return null;

      foreach (var node in myChildren[parent])
      {
        myChildren.Remove(parent, node);
        myNodes.Remove(node);
        node.ResetNodeState();
        return node;
      }

      return null;
    }

    /// <summary>
    /// Removes pooled nodes directly from each parent's non-public list through reflection, and
    /// clears HasChildren when a parent ends up with no children. It then empties the pool.
    /// </summary>
    public void Flush()
    {
      foreach (DevExpressTreeNode parent in myChildren.Keys)
      {
        FieldInfo fi = typeof(TreeListNodes).GetField("nodes", BindingFlags.Instance | BindingFlags.NonPublic);
        var children = (ArrayList)fi.GetValue(parent is DevExpressHiddenRootNode ? myTreeControl.Nodes : parent.Nodes);

        foreach (var node in myChildren[parent])
          children.Remove(node);

        if (children.Count == 0)
          parent.HasChildren = false;
      }

      myChildren.Clear();
      myNodes.Clear();
    }
  }
}
