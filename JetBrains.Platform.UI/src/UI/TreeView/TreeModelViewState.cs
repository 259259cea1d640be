/*
 * Captures the visual state of a TreeModelView and puts it back later. Expanded and selected nodes
 * are stored by their data values. The focused node is stored as a root-first path of (index, data
 * value) pairs, together with the top visible row index. Save clears all of this and refills it.
 * Restore expands nodes first, then sets the top row, focus and selection, and sets the top row
 * once more at the end. Nodes are matched again by data value, so any model node carrying a saved
 * value receives the state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Utils;
using JetBrains.TreeModels;
using JetBrains.Util;

namespace JetBrains.UI.TreeView
{
  public class TreeModelViewState
  {
    public TreeModelViewState(TreeModelView view)
    {
      myView = view;
    }

    public TreeModelView View
    {
      get
      {
        return myView;
      }
    }

    /// <summary>
    /// Saves the state of the tree
    /// </summary>
    public virtual void Save()
    {
      myExpandedNodes.Clear();
      mySelectedNodes.Clear();
      myFocusedPath.Clear();

      // Nothing is saved for focus when the model has no focused node, which leaves the path
      // empty.
      SaveFocusedPath(myView.ModelFocusedNode);
      SaveExpanded(myView.Nodes);
      SaveSelected(myView.Nodes);

      myTopVisible = myView.TopVisibleNodeIndex;
    }

    /// <summary>
    /// Remembers the path to the focused node, including indices of all nodes along the way.
    /// </summary>
    private void SaveFocusedPath(TreeModelNode node)
    {
      if (node == null)
        return;
      // Recursion climbs through containers and inserts each entry at the front, so the path is
      // root-first; e.g. a focused node at index 1 under root index 0 gives [(0, root value), (1,
      // node value)].
      TreeModelNode nodeContainer = myView.Model.GetNodeContainer(node);
      IList<TreeModelNode> collection = nodeContainer != null ? nodeContainer.Children : myView.Model.Roots;
      // IndexOf gives -1 when the node is absent from its container's list.
      int index = collection.IndexOf(node);
      myFocusedPath.Insert(0, new Pair<int, object>(index, node.DataValue));
      SaveFocusedPath(nodeContainer);
    }

    private void SaveExpanded(IEnumerable nodes)
    {
      // Only expanded nodes are descended into, so an expanded node inside a collapsed one is not
      // recorded.
      foreach (TreeModelViewNode viewNode in nodes)
      {
        if (viewNode.Expanded)
        {
          TreeModelNode modelNode = viewNode.ToModel();
          myExpandedNodes.Add(modelNode.DataValue);
          SaveExpanded(viewNode.Nodes);
        }
      }
    }

    private void SaveSelected(IEnumerable nodes)
    {
      foreach (TreeModelViewNode viewNode in nodes)
      {
        if (viewNode.Selected)
        {
          TreeModelNode modelNode = viewNode.ToModel();
          mySelectedNodes.Add(modelNode.DataValue);
        }
        // Selection is searched in every subtree that has built children, expanded or not.
        if (viewNode.HasChildren && viewNode.Nodes.Count > 0)
          SaveSelected(viewNode.Nodes);
      }
    }

    /// <summary>
    /// Restores the state of the tree.
    /// </summary>
    public virtual void Restore()
    {
      RestoreExpandedNodes();
      myView.TopVisibleNodeIndex = myTopVisible;
      RestoreFocusedNode();
      RestoreSelectedNodes();
      myView.TopVisibleNodeIndex = myTopVisible;
    }

    private void RestoreFocusedNode()
    {
      // Find the last known parent.

      int lastIndex;
      // Besides the deepest node it found, the lookup reports the deepest path level that had a
      // match.
      TreeModelNode parent = FindLastKnownChild(out lastIndex);

      IList<TreeModelNode> collection = parent != null ? parent.Children : myView.Model.Roots;

      // When every entry but the focused node itself was found, the saved index picks the child at
      // that position under the found parent, clamped to the last child if the list has shrunk;
      // e.g. saved index 5 with 3 children focuses index 2. With an empty list or an index of -1
      // the parent keeps focus.
      if (lastIndex == myFocusedPath.Count - 2)
      {
				int newIndex = myFocusedPath[lastIndex + 1].First;
				if (newIndex >= 0)
        {
          if (newIndex < collection.Count)
          {
            parent = collection[newIndex];
          }
          else
          {
            if (collection.Count > 0)
						  parent = collection[collection.Count-1];
          }
        }
      }
      // If nothing on the path was found, focus is left unchanged.
      if (parent != null)
        myView.ModelFocusedNode = parent;

    }

    /// <summary>
    /// Resolves the path level by level by data value. At each level it prefers nodes whose parent
    /// was chosen on the level above, and it returns the preferred node at the deepest level that
    /// had any match. lastIndex is that level, or -1 when no level matched.
    /// </summary>
    private TreeModelNode FindLastKnownChild(out int lastIndex)
    {
      TreeModelNode lastFound = null;
      lastIndex = -1;
      var lastFoundNodes = new LocalList<TreeModelNode>();
      var newFoundNodes = new LocalList<TreeModelNode>();
      for (int i = 0; i < myFocusedPath.Count; i++)
      {
        newFoundNodes.Clear();
        var pair = myFocusedPath[i];
        // The order in the filtered collection can be different than in the unfiltered one.
        // Try to find an unfiltered item in all filtered variants and if not found, 
        // use the filtered items.
        var items = myView.Model.GetNodes(pair.Second).ToList();
        foreach (TreeModelNode currentNode in items)
        {
          // Every candidate is brought into the view, including candidates that are not chosen in
          // the end.
          myView.EnsureModelToView(currentNode);
          lastIndex = i;
          lastFound = currentNode;
          // At level 0 every match counts; deeper down, only matches whose parent was kept on the
          // level above.
          if (lastFoundNodes.Contains(currentNode.Parent) || i == 0)
            newFoundNodes.Add(currentNode);
        }
        if (newFoundNodes.Count > 0)
        {
          lastFoundNodes = newFoundNodes;
          lastFound = newFoundNodes[0];
        }
        else
        {
          // When no match sits under the kept parents, every match at this level becomes a parent
          // for the next level, and lastFound stays the last of them. A level with no matches
          // leaves this list empty.
          lastFoundNodes.Clear();
          lastFoundNodes.AddRange(items);
        }
      }
      return lastFound;
    }

    private void RestoreSelectedNodes()
    {
      foreach (object dataValue in mySelectedNodes)
      {
        IList<TreeModelNode> modelNodes = myView.Model.GetNodes(dataValue).ToList();
        foreach (TreeModelNode modelNode in modelNodes)
        {
          // Every model node carrying a saved value is selected, so duplicates of one value are
          // all restored.
          TreeModelViewNode viewNode = myView.EnsureModelToView(modelNode);
          if (viewNode != null)
            viewNode.Selected = true;
        }
      }
    }

    private void RestoreExpandedNodes()
    {
      foreach (object dataValue in myExpandedNodes)
      {
        IList<TreeModelNode> modelNodes = myView.Model.GetNodes(dataValue).ToList();
        foreach (TreeModelNode modelNode in modelNodes)
        {
          // As with selection, every model node with a saved value is expanded when it has a view
          // node.
          TreeModelViewNode viewNode = myView.EnsureModelToView(modelNode);
          if (viewNode != null)
            viewNode.Expanded = true;
        }
      }
    }

    private readonly TreeModelView myView;
    /// <summary>
    /// Top visible row index, written back twice by Restore.
    /// </summary>
    private int myTopVisible;

    /// <summary>
    /// Sets of data values rather than nodes, so a saved value is recorded once even when several
    /// nodes share it.
    /// </summary>
    private readonly JetHashSet<object> myExpandedNodes = new JetHashSet<object>();
    private readonly JetHashSet<object> mySelectedNodes = new JetHashSet<object>();
    private readonly List<Pair<int, object>> myFocusedPath = new List<Pair<int, object>>(); // stores (index, value) of each parent node of the focused node.
  }
}
