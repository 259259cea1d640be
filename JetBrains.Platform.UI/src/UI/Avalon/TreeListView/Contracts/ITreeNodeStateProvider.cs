/*
 * Owns the node-state tree built over an ITreeModelProvider. It expands and collapses nodes, finds
 * nodes by index path or object path, and fetches visible nodes by offset and count. It also
 * exposes the selection and filter-sort controllers, an ItemsInvalidated event and a disposable
 * ModificationCookie.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.UI.Avalon.TreeListView.Contracts;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public interface ITreeNodeStateProvider
  {
    INodeState Root { get; }
    TreeNodeStateProviderOptions Options { get; set; }
    void SetIsExpanded([NotNull] INodeState nodeState, bool state);
    void ExpandAll([NotNull] INodeState node, Predicate<INodeState> expandDescendants);
    void CollapseAll([NotNull] INodeState node);
    IEnumerable<INodeState> FetchRange(int offset, int count);

    int TraverseIndex(INodeState node);
    /// <summary>
    /// Both path lookups are CanBeNull, so callers must handle a null node.
    /// </summary>
    [CanBeNull]
    INodeState ByIndexPath(IEnumerable<int> indexPath);
    [CanBeNull]
    INodeState ByObjectPath(IEnumerable<object> objectPath);

    int VisibleNodeCount { get; }

    event Action<ITreeNodeStateProvider> ItemsInvalidated;

    ITreeModelProvider Model { get; set; }
    ISelectionManager SelectionManager { get; }
    IFilterSortController FilterSortController { get; }
    IDisposable ModificationCookie { get; }
  }
}
