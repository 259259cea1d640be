/*
 * Selects every node the predicate accepts and, before visiting such a node, expands its parent so
 * it becomes visible. Construction clears the current selection. A node reached through several
 * paths is selected only at its first occurrence, which is tracked in myOnceSelected.
 */
using System;
using System.Collections.Generic;
using JetBrains.UI.Avalon.TreeListView.Contracts;

namespace JetBrains.UI.Avalon.TreeListView.Implementation
{
  public class SelectNodesVisitor : ModelVisitor
  {
    private readonly ITreeNodeStateProvider myTreeNodeStateProvider;
    private readonly Func<object, bool> myShouldSelect;
    private readonly HashSet<object> myOnceSelected;

    public SelectNodesVisitor(ITreeNodeStateProvider treeNodeStateProvider, Func<object, bool> shouldSelect)
    {
      myTreeNodeStateProvider = treeNodeStateProvider;
      myTreeNodeStateProvider.SelectionManager.Clear();
      myShouldSelect = shouldSelect;
      myOnceSelected = new HashSet<object>(Comparer);
    }
    
    protected override VisitResult OnVisit(object root, ITreeModelProvider model, List<object> path,
                                           HashSet<object> visited)
    {
      if (!myOnceSelected.Contains(root) && myShouldSelect(root))
      {
        // Recorded before the lookup, so a node whose state isn't found still counts as selected
        // and won't be tried again.
        myOnceSelected.Add(root);
        var nodeState = myTreeNodeStateProvider.ByObjectPath(path);
        if (nodeState != null)
          myTreeNodeStateProvider.SelectionManager.SetSelection(nodeState, nodeState, SelectionOperation.Add);
      }

      return VisitResult.Continue;
    }

    protected override VisitResult OnBeforeVisit(object root, ITreeModelProvider model, List<object> parentPath,
                                                 HashSet<object> visited)
    {
      if (!myOnceSelected.Contains(root) && myShouldSelect(root))
      {
        // parentPath holds only the ancestors, so this is the parent's state. For a top-level node
        // the path is empty, and the result is used only if it is non-null.
        var nodeState = myTreeNodeStateProvider.ByObjectPath(parentPath);
        if (nodeState != null)
          myTreeNodeStateProvider.SetIsExpanded(nodeState, true);
      }

      return VisitResult.Continue;
    }
  }
}
