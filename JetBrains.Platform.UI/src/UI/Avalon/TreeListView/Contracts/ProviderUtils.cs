/*
 * Extension helpers that wrap ITreeNodeStateProvider, INodeState and ITreeModelProvider members:
 * checking selection, expanding or collapsing everything under the root, changing expansion by
 * object or index path, building index paths and traverse indices, and choosing an equality
 * comparer. Path-based overloads resolve the node with ByObjectPath or ByIndexPath and pass it to
 * the node-based provider method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.UI.Avalon.TreeListView.Implementation;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public static class ProviderUtils
  {
    public static bool IsSelected([NotNull] this INodeState node)
    {
      return node.Provider.IfNotNull(a => a.SelectionManager).IfNotNull(a => a.IsSelected(node));
    }

    /// <summary>
    /// Each top-level object is resolved by a one-element object path and expanded together with
    /// all its descendants, since the predicate accepts every node; nothing happens if the root's
    /// child list is null.
    /// </summary>
    public static void ExpandAll(this ITreeNodeStateProvider provider)
    {
      var model = provider.Model;
      var rootChildren = model.GetChildren(model.Root);
      if (rootChildren == null)
        return;
      foreach (var node in rootChildren.Cast<object>().Select(obj => provider.ByObjectPath(new[] {obj})))
        provider.ExpandAll(node, JetPredicate<INodeState>.True);
    }

    public static void CollapseAll(this ITreeNodeStateProvider provider)
    {
      var model = provider.Model;
      var rootChildren = model.GetChildren(model.Root);
      if (rootChildren == null)
        return;
      // Mirrors ExpandAll, collapsing each top-level node's subtree.
      rootChildren.Cast<object>().Select(obj => provider.ByObjectPath(new[] {obj})).ForEach(provider.CollapseAll);
    }

    /// <summary>
    /// Changes expanded state of the node specified by object's path.
    /// </summary>
    public static void SetIsExpanded(this ITreeNodeStateProvider provider, bool state, params object[] path)
    {
      provider.SetIsExpanded(path, state);
    }

    public static void SetIsExpanded(this ITreeNodeStateProvider provider, IEnumerable<object> path, bool isExpanded)
    {
      var node = provider.ByObjectPath(path);
      provider.SetIsExpanded(node, isExpanded);
    }

    public static void SetIsExpanded(this ITreeNodeStateProvider provider, IEnumerable<int> path, bool isExpanded)
    {
      var node = provider.ByIndexPath(path);
      provider.SetIsExpanded(node, isExpanded);
    }

    /// <summary>
    /// Collects the Index of the node and each ancestor, and TakeWhile stops at the node whose
    /// Parent is null, so the root itself contributes no index.
    /// </summary>
    public static IndexPath GetIndexPath(this INodeState node)
    {
      var path = node.SelfAndParentReversedPath(n => n.Parent).TakeWhile(n => n.Parent != null).Select(n => n.Index);
      return new IndexPath(path, true);
    }

    public static int TraverseIndex(this ITreeNodeStateProvider provider, IEnumerable<int> path)
    {
      var node = provider.ByIndexPath(path);
      return provider.TraverseIndex(node);
    }

    public static int TraverseIndex(this ITreeNodeStateProvider provider, IEnumerable<object> path)
    {
      var node = provider.ByObjectPath(path);
      return provider.TraverseIndex(node);
    }


    /// <summary>
    /// Falls back to EqualityComparer&lt;object&gt;.Default when the model supplies no custom
    /// comparer, so CustomEquals always has a comparer.
    /// </summary>
    [NotNull]
    public static IEqualityComparer<object> GetCustomEqualityComparerOrDefault(this ITreeModelProvider model)
    {
      return model.GetCustomComparer() ?? EqualityComparer<object>.Default;
    }

    public static bool CustomEquals(ITreeModelProvider model, object a, object b)
    {
      return GetCustomEqualityComparerOrDefault(model).Equals(a, b);
    }
  }
}
