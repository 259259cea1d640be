/*
 * Extension methods that walk from a tree node up through its Parent links by delegating to
 * GeneralUtil; one path leaves out the node itself, the other includes it.
 */
using System.Collections.Generic;
using JetBrains.Util.Special;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public static class NodeStateUtils
  {
    public static IEnumerable<INodeState> ParentPath(
       this INodeState node)
    {
      return GeneralUtil.ParentReversedPath(node, state => state.Parent);
    }

    public static IEnumerable<INodeState> SelfAndParentPath(
       this INodeState node)
    {
      return GeneralUtil.SelfAndParentReversedPath(node, state => state.Parent);
    }
  }
}
