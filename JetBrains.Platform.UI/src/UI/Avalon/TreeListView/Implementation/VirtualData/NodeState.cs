/*
 * Represents one model object as a node of a virtualized tree and works out where its rows fall.
 * Each parent holds a CachedChildren list sorted by SourceIndex. Nodes outside that list are
 * temporary: they are built on demand from the model and have no VisibleSubtreeCount. LocalOffset
 * gives a node's row position among its parent's descendant rows, and the parent recomputes it
 * lazily from the lowest invalidated cached position. UpdateVisibleDescendatsCount pushes
 * row-count changes up through expanded ancestors, and Detach stops provider tracking for a node
 * and its cached descendants.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.TreeListView.Implementation.VirtualData
{
  class NodeState : INodeState
  {
    /// <summary>
    /// Lowest CachedChildren position whose local offset may be stale; null when every cached
    /// offset is current.
    /// </summary>
    int? myInvalidatedLocalOffsetChildIndex;

    readonly DataVirtualizingNodeStateProvider myTreeNodeProvider;

    int? myLocalOffset;

    internal int SourceIndex;

    internal List<NodeState> CachedChildren;

    internal readonly NodeState Parent;

    /// <summary>
    /// Number of visible descendant rows; null marks a temporary node that is not held in its
    /// parent's cache.
    /// </summary>
    internal int? VisibleSubtreeCount;

    public bool IsAttached;

    public NodeState(
      NodeState parent,
      DataVirtualizingNodeStateProvider dataVirtualizingNodeProvider,
      object sourceObject,
      int sourceIndex,
      bool isExpanded)
    {
      Parent = parent;
      myTreeNodeProvider = dataVirtualizingNodeProvider;
      SourceObject = sourceObject;
      SourceIndex = sourceIndex;
      IsExpanded = isExpanded;
      IsAttached = true;
    }

    public bool IsExpanded { get; internal set; }

    INodeState INodeState.Parent
    {
      get { return Parent; }
    }

    int INodeState.Index
    {
      get { return SourceIndex; }
    }

    public object SourceObject { get; private set; }

    public IEnumerable<INodeState> Children
    {
      get
      {
        var sourceObjects = Provider.Model.GetChildren(SourceObject);
        if (sourceObjects != null)
        {
          for (var i = 0; i < sourceObjects.Count; i++)
            yield return GetCachedOrNewChild(i);
        }
      }
    }

    public IEnumerable<INodeState> FilteredChildren
    {
      get { throw new NotImplementedException(); }
    }

    public ITreeNodeStateProvider Provider
    {
      get { return myTreeNodeProvider; }
    }

    public bool HasChildren
    {
      get { return myTreeNodeProvider.Model.HasChildren(SourceObject); }
    }

    /// <summary>
    /// The root has no parent and sits at -1, so its children are at level 0.
    /// </summary>
    public int Level
    {
      get
      {
        if (Parent != null)
          return Parent.Level + 1;
        return -1;
      }
    }

    public bool IsTemporary
    {
      get { return !VisibleSubtreeCount.HasValue; }
    }

    /// <summary>
    /// Row position relative to the parent's first descendant row: SourceIndex plus the rows of
    /// expanded siblings before it. Example: suppose cached sibling A has SourceIndex 0, offset 0
    /// and 3 visible rows while expanded, and cached sibling B has SourceIndex 4. B gets 0 + 3 + 4
    /// - 0 = 7. A temporary node at SourceIndex 2 uses A as its predecessor and gets 0 + 3 + 2 - 0
    /// = 5.
    /// </summary>
    internal int LocalOffset
    {
      get
      {
        // With no cached siblings, no expanded rows precede the node, so its offset is its
        // SourceIndex.
        if (IsTemporary && !Parent.HasCachedChildren)
          return SourceIndex;
        Parent.EnsureChildrenLocalOffsets();
        if (!IsTemporary)
          return myLocalOffset.Value;
        var findResult = Parent.FindCachedBySourceIndex(SourceIndex);
        if (findResult.Index == 0)
          return SourceIndex;
        // Uses a cached sibling with the same SourceIndex if there is one, otherwise the cached
        // sibling just before the insertion point.
        var prevSibling = Parent.CachedChildren[findResult.HasExisting ? findResult.Index : findResult.Index - 1];
        return prevSibling.LocalOffset + prevSibling.ActualVisibleSubtreeCount + SourceIndex - prevSibling.SourceIndex;
      }
    }

    /// <summary>
    /// Keeps the smallest invalidated position, so a later call with a higher index cannot skip
    /// recomputing earlier children.
    /// </summary>
    internal void InvalidateTreeLocalOffsets(int indexInCachedCollection)
    {
      if (myInvalidatedLocalOffsetChildIndex.HasValue && myInvalidatedLocalOffsetChildIndex < indexInCachedCollection)
        return;
      myInvalidatedLocalOffsetChildIndex = indexInCachedCollection;
    }

    /// <summary>
    /// Recomputes offsets from the invalidated position to the end, each from the previous cached
    /// sibling's offset, its visible rows and the SourceIndex gap; position 0 starts at its own
    /// SourceIndex.
    /// </summary>
    void EnsureChildrenLocalOffsets()
    {
      if (!myInvalidatedLocalOffsetChildIndex.HasValue)
        return;
      var startIndex = myInvalidatedLocalOffsetChildIndex.Value;
      for (var i = startIndex; i < CachedChildren.Count; i++)
      {
        var child = CachedChildren[i];
        if (i == 0)
        {
          child.myLocalOffset = child.SourceIndex;
          continue;
        }
        var nextSibling = CachedChildren[i - 1];
        child.myLocalOffset =
          nextSibling.myLocalOffset + nextSibling.ActualVisibleSubtreeCount + child.SourceIndex - nextSibling.SourceIndex;
      }
      myInvalidatedLocalOffsetChildIndex = null;
    }

    /// <summary>
    /// A collapsed node shows none of its descendants; an expanded one must have a
    /// VisibleSubtreeCount or Value throws.
    /// </summary>
    internal int ActualVisibleSubtreeCount
    {
      get
      {
        if (!IsExpanded)
          return 0;
        return VisibleSubtreeCount.Value;
      }
    }

    [NotNull]
    internal FindResult FindCachedBySourceIndex(int index)
    {
      var result = new FindResult();
      result.Index = Utils.BinarySearch(CachedChildren, index, nodeState => nodeState.SourceIndex, out result.IsMissing);
      return result;
    }

    /// <summary>
    /// Returns the child's position in CachedChildren. If the child is not yet cached, it is
    /// inserted in SourceIndex order and provider tracking starts for it.
    /// </summary>
    internal int EnsureChildIsCached(NodeState child)
    {
      if (CachedChildren == null)
        CachedChildren = new List<NodeState>();

      var cachedChildren = CachedChildren;

      var result = FindCachedBySourceIndex(child.SourceIndex);
      if (!result.IsMissing)
        return result.Index;

      myTreeNodeProvider.StartTracking(child);

      if (result.Index == -1 || (cachedChildren.Count == result.Index))
      {
        cachedChildren.Add(child);
        return cachedChildren.Count - 1;
      }

      cachedChildren.Insert(result.Index, child);
      return result.Index;
    }

    internal void IncrementSourceIndeces(int insertionIndex, int inc)
    {
      for (var i = insertionIndex; i < CachedChildren.Count; i++)
      {
        var cachedChild = CachedChildren[i];
        cachedChild.SourceIndex += inc;
      }
    }

    /// <summary>
    /// Adds count to this node and then to each ancestor, invalidating offsets from the changed
    /// child onward at each level. The walk stops at the root or at a collapsed node, because a
    /// collapsed node's rows are hidden from its ancestors.
    /// </summary>
    internal void UpdateVisibleDescendatsCount(int changedChildIndex, int count)
    {
      var subtreeToUpdate = this;
      while (true)
      {
        subtreeToUpdate.VisibleSubtreeCount += count;
        if (subtreeToUpdate.CachedChildren != null && (subtreeToUpdate.CachedChildren.Count > changedChildIndex))
          subtreeToUpdate.InvalidateTreeLocalOffsets(changedChildIndex);

        if (!subtreeToUpdate.IsExpanded || subtreeToUpdate.Parent == null)
          return;
        changedChildIndex = subtreeToUpdate.Parent.CachedChildren.IndexOf(subtreeToUpdate);
        subtreeToUpdate = subtreeToUpdate.Parent;
      }
    }

    /// <summary>
    /// Returns the cached instance so its expansion and counts are kept; otherwise returns a new
    /// collapsed, uncached node read from the model.
    /// </summary>
    internal NodeState GetCachedOrNewChild(int index)
    {
      if (CachedChildren != null)
      {
        var result = FindCachedBySourceIndex(index);
        if (!result.IsMissing)
          return CachedChildren[result.Index];
      }
      return GetNew(index);
    }

    NodeState GetNew(int index)
    {
      var sourceObjects = myTreeNodeProvider.Model.GetChildren(SourceObject);
      var child = sourceObjects[index];
      return new NodeState(this, myTreeNodeProvider, child, index, false);
    }

    internal NodeState GetCachedOrNewChild(object child)
    {
      var sourceObjects = myTreeNodeProvider.Model.GetChildren(SourceObject);
      var index = sourceObjects.IndexOf(child);
      return GetCachedOrNewChild(index);
    }

    public bool HasCachedChildren
    {
      get { return CachedChildren != null && CachedChildren.Count > 0; }
    }

    public override string ToString()
    {
      return string.Format(
        "InvalidatedLocalOffsetChildIndex: {0}, LocalOffset: {1}, SourceIndex: {2}, VisibleSubtreeCount: {3}, IsExpanded: {4}, SourceObject: {5}",
        myInvalidatedLocalOffsetChildIndex, myLocalOffset, SourceIndex,
        VisibleSubtreeCount, IsExpanded, SourceObject);
    }

    /// <summary>
    /// The copy keeps position, object and expansion but has no VisibleSubtreeCount, so it is
    /// temporary.
    /// </summary>
    internal NodeState CreateNonCachedCopy()
    {
      if (IsTemporary)
        return this;
      return new NodeState(Parent, myTreeNodeProvider, SourceObject, SourceIndex, IsExpanded);
    }

    internal void RemoveCachedChildAt(int index)
    {
      var removedChild = CachedChildren[index];
      CachedChildren.RemoveAt(index);

      removedChild.Detach();
    }

    /// <summary>
    /// Recurses through the cached descendants, so each one is marked detached and its provider
    /// tracking finishes.
    /// </summary>
    internal void Detach()
    {
      IsAttached = false;
      myTreeNodeProvider.FinishTracking(this);
      if (!HasCachedChildren)
        return;
      foreach (var cachedChild in CachedChildren)
        cachedChild.Detach();
    }

    internal class FindResult
    {
      public bool IsMissing;
      public int Index;

      public bool HasExisting
      {
        get { return !IsMissing; }
      }
    }
  }
}
