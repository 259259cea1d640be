/*
 * Walks the whole model through ModelVisitor and expands every node the predicate accepts. It
 * finds each such node's state by the object path from the top-level root down to that node.
 */
using System;
using System.Collections.Generic;
using JetBrains.UI.Avalon.TreeListView.Contracts;

namespace JetBrains.UI.Avalon.TreeListView.Implementation
{
  public class ExpandNodesVisitor : ModelVisitor
  {
    private readonly ITreeNodeStateProvider myTreeNodeStateProvider;
    private readonly Func<object, bool> myShouldExpand;

    public ExpandNodesVisitor(ITreeNodeStateProvider treeNodeStateProvider, Func<object, bool> shouldExpand)
    {
      myTreeNodeStateProvider = treeNodeStateProvider;
      myShouldExpand = shouldExpand;
    }

    protected override VisitResult OnVisit(object root, ITreeModelProvider model, List<object> path, HashSet<object> visited)
    {
      // Rejected nodes still return Continue, so their children are still visited and can be
      // expanded.
      if (!myShouldExpand(root))
        return VisitResult.Continue;

      var nodeState = myTreeNodeStateProvider.ByObjectPath(path);
      if (nodeState != null)
        myTreeNodeStateProvider.SetIsExpanded(nodeState, true);

      return VisitResult.Continue;
    }
  }
}
