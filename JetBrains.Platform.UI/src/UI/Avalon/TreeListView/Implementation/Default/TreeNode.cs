/*
 * Represents one row of a lazily built, filtered and sorted tree over a provider's model. Each
 * node caches child nodes keyed by source object, derives from them the children that pass the
 * provider's filter and sort, and keeps a count of the rows shown below it while expanded. Those
 * counts give each visible child a row offset within its parent, which TraverseIndex sums along
 * the ancestor path and NodeByTraverseIndex searches back down. Caches are marked stale rather
 * than rebuilt at once, through timestamps compared with the provider's, -1 counts and validity
 * flags, and are refreshed on the next Ensure call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.Util;
using JetBrains.Util.Collections;
using JetBrains.Util.Special;

namespace JetBrains.UI.Avalon.TreeListView.Implementation.Default
{
  internal class TreeNode : INodeState
  {
    private readonly NodeStateProvider myProvider;
    private readonly TreeNode myParent;
    /// <summary>
    /// Children passing IsModelVisible, in sort order once sorted; null means it must be rebuilt.
    /// </summary>
    private List<TreeNode> myFilteredChildren;
    /// <summary>
    /// Every child node keyed by its source object; entries are reused across refreshes so a
    /// child's state survives.
    /// </summary>
    private HashMap<object, TreeNode> myChildrenCache;
    private int myLastSortTimeStamp = -1, myLastFilterTimeStamp = -1; //this are also starts with invalid values
    private bool myIsChildrenValid;
    /// <summary>
    /// This node's row relative to its parent's first visible child, set by the parent's
    /// EnsureOffsets; a node with no parent keeps -1.
    /// </summary>
    private int myOffset = -1;
    /// <summary>
    /// Rows visible below this node while expanded; -1 means stale.
    /// </summary>
    private int myExpandedDescendantsCount = -1;
    /// <summary>
    /// Whether the myOffset values of the filtered children are current.
    /// </summary>
    private bool myChildrenOffsetsValid;

    public TreeNode(NodeStateProvider provider, object sourceObject, TreeNode parent)
    {
      Index = -1;
      myProvider = provider;
      SourceObject = sourceObject;
      myParent = parent;
      myChildrenCache = new HashMap<object, TreeNode>();
    }

    public bool IsExpanded { get; private set; }
    public int Index { get; private set; }
    public object SourceObject { get; private set; }

    public IEnumerable<INodeState> FilteredChildren
    {
      get { EnsureFilteredChildrenList(); return myFilteredChildren.Cast<INodeState>(); }
    }

    public ITreeNodeStateProvider Provider
    {
      get { return myProvider; }
    }

    public int Level
    {
      // A parentless node gets -1, so its children are at level 0.
      get { return Parent != null ? Parent.Level + 1 : -1; }
    }

    public bool HasChildren
    {
      get { return myProvider.HasVisibleChildren(this); }
    }

    public INodeState Parent
    {
      get { return myParent; }
    }

    public bool IsAttached { get; internal set; }

    public TreeNode ParentTreeNode
    {
      get { return myParent; }
    }

    public IEnumerable<INodeState> Children
    {
      // Unlike FilteredChildren, this includes children hidden by the filter and is not sorted.
      get { EnsureChildren(); return myChildrenCache.Select(pair => ((INodeState) pair.Value)); }
    }


    private bool IsFilterUpToDate
    {
      get { return myLastFilterTimeStamp == myProvider.FilterTimeStamp; }
      // Setting true records the provider's current stamp, false stores -1 so the next check
      // fails; the sort flag below works the same way.
      set { myLastFilterTimeStamp = value ? myProvider.FilterTimeStamp : -1; }
    }

    private bool IsSortingUpToDate
    {
      get { return myLastSortTimeStamp == myProvider.SortTimeStamp; }
      set { myLastSortTimeStamp = value ? myProvider.SortTimeStamp : -1; }
    }

    private bool IsExpandedDescendantsCountValid
    {
      get { return myExpandedDescendantsCount != -1; }
    }


    /// <summary>
    /// Runs once per attachment: stops provider tracking, deselects the node and recurses through
    /// every cached child, visible or not.
    /// </summary>
    internal void Detach()
    {
      if (!IsAttached) return;
      myProvider.FinishTracking(this);
      myProvider.RemoveFromSelected(this);
      IsAttached = false;
      foreach (var node in myChildrenCache.Values)
      {
        node.Detach();
      }
    }

    /// <summary>
    /// Deselects every cached descendant but not this node itself.
    /// </summary>
    internal void RemoveDescendatsFromSelection()
    {
      foreach (var pair in myChildrenCache)
      {
        var node = pair.Value;
        myProvider.RemoveFromSelected(node);
        node.RemoveDescendatsFromSelection();
      }
    }

    /// <summary>
    /// Order matters: children must be current before filtering, and sorting works on the filtered
    /// lists that BuildVisibleSubtree created for each expanded node.
    /// </summary>
    internal void Rebuild()
    {
      RebuidCachedSubtree();
      BuildVisibleSubtree();
      SortExpandedSubtree();
    }

    public void BuildVisibleSubtree()
    {
      if (!IsExpanded) return;

      EnsureFilteredChildrenList();
      foreach (var childNode in myFilteredChildren)
      {
        childNode.BuildVisibleSubtree();
      }
    }

    public void DropFilteredChildren()
    {
      myFilteredChildren = null;
      IsFilterUpToDate = false;
      // Sorting is marked stale too, so the rebuilt list gets sorted again.
      IsSortingUpToDate = false;
    }

    public void SortExpandedSubtree()
    {
      if (!IsExpanded) return;

      // Offsets depend on child order, so they are marked stale before any reorder.
      myChildrenOffsetsValid = false;
      if (!IsSortingUpToDate)
      {
        IComparer<TreeNode> comparer = myProvider.GetChildrenSort(this);
        myFilteredChildren.Sort(comparer);
      }

      myFilteredChildren.ForEach(n => n.SortExpandedSubtree());
    }

    /// <summary>
    /// Also expands every ancestor so this node's children become visible rows. It then recursively
    /// expands a lone child when AutoExpandSingleChild is set, and any child that
    /// ExpandNodeInitially accepts.
    /// </summary>
    public void Expand()
    {
      this.SelfAndParentReversedPath(node => node.myParent).ForEach(treeNode => treeNode.IsExpanded = true);
      InvalidateExpandedDescendantsCountUp();
      EnsureFilteredChildrenList();
      if (myProvider.Options.AutoExpandSingleChild && myFilteredChildren.Count == 1)
      {
        myFilteredChildren.First().Expand();
      }
      IEnumerable<TreeNode> toExpand = from node in myFilteredChildren
                                       where myProvider.Options.ExpandNodeInitially(node.SourceObject)
                                       select node;
      toExpand.ForEach(node => node.Expand());
    }

    public void Collapse()
    {
      if (!IsExpanded) return;

      IsExpanded = false;
      // A known count is subtracted from the ancestors' counts instead of making them recount; the
      // node keeps its stored count.
      if (IsExpandedDescendantsCountValid)
      {
        IncrementParentsExpandedDescendants(-myExpandedDescendantsCount);
      }
      else
      {
        myParent.InvalidateExpandedDescendantsCountUp();
      }
    }

    /// <summary>
    /// Only this node and its direct cached children are collapsed; deeper nodes keep their
    /// IsExpanded flag.
    /// </summary>
    public void CollapseAll()
    {
      Collapse();
      foreach (var pair in myChildrenCache)
      {
        pair.Value.Collapse();
      }
    }

    /// <summary>
    /// offset is relative to this node's first visible child. An exact match on a child's myOffset
    /// returns that child; otherwise the insertion point minus one is the child whose subtree holds
    /// the row, searched with the offset past that child's own row. Example: A at 0 with two rows
    /// below it and B at 3; offset 2 picks A and searches it with 2 - 0 - 1 = 1.
    /// </summary>
    public TreeNode NodeByTraverseIndex(int offset)
    {
      EnsureOffsets();
      int index = myFilteredChildren.BinarySearch(node => node.myOffset.CompareTo(offset));
      if (index >= 0)
      {
        return myFilteredChildren[index];
      }
      index = ~index - 1;
      TreeNode child = myFilteredChildren[index];
      return child.NodeByTraverseIndex(offset - child.myOffset - 1);
    }

    public IEnumerable<INodeState> IterateVisible()
    {
      return IterateForward(node => node.IsExpanded);
    }

    /// <summary>
    /// Pre-order walk that continues past this node's subtree into the following rows of the whole
    /// tree. It descends into the first filtered child when visitChildren allows; otherwise it
    /// climbs while current is its parent's last child, ends on reaching the parentless node, then
    /// steps to the next sibling.
    /// </summary>
    public IEnumerable<INodeState> IterateForward(Func<INodeState, bool> visitChildren)
    {
      yield return this;
      var current = this;
      while (true)
      {
        if (visitChildren(current))
        {
          current.EnsureFilteredChildrenList();
          if (current.myFilteredChildren.Count > 0)
          {
            current = current.myFilteredChildren[0];
            yield return current;
            continue;
          }
        }
        TreeNode parent = current.myParent;
        while (parent.myFilteredChildren[parent.myFilteredChildren.Count - 1] == current)
        {
          current = parent;
          parent = current.myParent;
          if (parent == null)
          {
            yield break;
          }
        }
        int nextIndex = parent.myFilteredChildren.IndexOf(current) + 1;
        current = parent.myFilteredChildren[nextIndex];
        yield return current;
      }
    }

    public TreeNode FindChild(object sourceObject)
    {
      EnsureChildren();
      return ModelToNode(sourceObject);
    }

    /// <summary>
    /// index is a position in the provider's unfiltered source list, matching each child's Index.
    /// </summary>
    public TreeNode FindChild(int index)
    {
      EnsureChildren();
      IList sourceList = myProvider.GetSourceList(this);
      object sourceObject = sourceList[index];
      return myChildrenCache[sourceObject];
    }

    public void ExpandAll(System.Predicate<INodeState> expandDescendants)
    {
      Expand();
      // This node is expanded in any case; descent stops where the provider says no children are
      // possible or the predicate rejects the node, and otherwise covers hidden cached children
      // too.
      if (!myProvider.CanHaveChildren(this) || !expandDescendants(this)) return;

      EnsureChildren();
      foreach (var pair in myChildrenCache)
      {
        pair.Value.ExpandAll(expandDescendants);
      }
    }

    public int TraverseIndex()
    {
      // Returns -1 when detached, or when some node on the path is hidden or under a collapsed
      // parent.
      if (!IsAttached) return -1;

      IEnumerable<TreeNode> path = this.SelfAndParentReversedPath(node => node.myParent);
      // Each node on the path adds myOffset + 1, and a parentless node adds nothing. Example: B at
      // offset 1 under the root, C at offset 0 under B: -1 + 2 + 1 = 2.
      int offset = -1;
      foreach (var node in path)
      {
        TreeNode parent = node.myParent;
        if (parent != null)
        {
          if (!(parent.IsExpanded && myProvider.IsModelVisible(node.SourceObject))) return -1;
          parent.EnsureOffsets();
        }
        offset += node.myOffset + 1;
      }
      return offset;
    }

    public void RefreshDirectChildren()
    {
      myIsChildrenValid = false;
      EnsureChildren();
      InvalidateExpandedDescendantsCountUp();
    }

    /// <summary>
    /// Marks children, filter and sort stale here and in every cached descendant and drops the node
    /// from the provider's visibility; nothing is rebuilt until the next Ensure call.
    /// </summary>
    public void IndalidateSubtree()
    {
      myIsChildrenValid = false;
      DropFilteredChildren(); //force re-run of all filters and comparators
      myProvider.RemoveFromVisibility(this);
      InvalidateExpandedDescendantsCountUp();

      if (myChildrenCache != null)
      {
        foreach (var pair in myChildrenCache)
        {
          pair.Value.IndalidateSubtree();
        }
      }
    }

    /// <summary>
    /// Collapsed shows no rows below, so 0. Otherwise each visible child adds its own row plus its
    /// count: two collapsed children and one expanded child with three rows give 2 + 4 = 6.
    /// </summary>
    public int EnsureExpandedDescendantsCount()
    {
      if (!IsExpanded) return 0;

      if (IsExpandedDescendantsCountValid) return myExpandedDescendantsCount;

      EnsureFilteredChildrenList();
      myExpandedDescendantsCount = myFilteredChildren.Sum(node => node.EnsureExpandedDescendantsCount() + 1);
      return myExpandedDescendantsCount;
    }


    /// <summary>
    /// Refreshes child caches only along expanded nodes; collapsed subtrees stay stale.
    /// </summary>
    private void RebuidCachedSubtree()
    {
      if (!IsExpanded) return;

      EnsureChildren();
      foreach (var pair in myChildrenCache)
      {
        pair.Value.RebuidCachedSubtree();
      }
    }

    /// <summary>
    /// Rebuilds the child cache from the source list, treating null as empty and throwing on a
    /// duplicate. Matching nodes move to the new map with their state; nodes left in the old map
    /// are gone from the list and get detached.
    /// </summary>
    private void EnsureChildren()
    {
      if (myIsChildrenValid) return;

      myProvider.EnsureTracked(this);
      var sourceList = myProvider.GetSourceList(this) ?? EmptyArray<object>.Instance;
      var newCache = new HashMap<object, TreeNode>(ProviderUtils.GetCustomEqualityComparerOrDefault(myProvider.Model));
      for (int i = 0; i < sourceList.Count; i++)
      {
        object sourceObject = sourceList[i];
        if (newCache.ContainsKey(sourceObject))
        {
          throw new InvalidOperationException(
            string.Format("Object may not appear in collection more than once: {0}. Non unique objects are not supported.", sourceObject));
        }

        TreeNode node = ModelToNode(sourceObject);
        if (node != null)
        {
          // Removing it from the old map keeps it out of the detach loop below.
          myChildrenCache.Remove(node.SourceObject);
        }
        else
        {
          node = new TreeNode(myProvider, sourceObject, this) {IsAttached = true};
        }
        // Refreshed even for reused nodes, since positions in the source list can shift.
        node.Index = i;
        newCache[sourceObject] = node;
      }

      foreach (var node in myChildrenCache.Values)
      {
        node.Detach();
      }

      myChildrenCache = newCache;
      DropFilteredChildren();
      myIsChildrenValid = true;
    }

    private void EnsureFilteredChildrenList()
    {
      // Refiltered when missing or when the provider's filter stamp moved; the new list is in
      // cache order and only flagged for sorting.
      if (myFilteredChildren != null && IsFilterUpToDate) return;
      EnsureChildren();
      myFilteredChildren = new List<TreeNode>();
      foreach (var pair in myChildrenCache)
      {
        var nodeState = pair.Value;
        if (nodeState.myProvider.IsModelVisible(nodeState.SourceObject))
        {
          myFilteredChildren.Add(nodeState);
        }
      }
      IsFilterUpToDate = true;
      IsSortingUpToDate = false;
      // Only an expanded node's row count depends on its visible children.
      if (IsExpanded)
      {
        InvalidateExpandedDescendantsCountUp();
      }
    }

    /// <summary>
    /// Climbs only while the parent's count is valid, stopping at the first ancestor already marked
    /// stale.
    /// </summary>
    private void InvalidateExpandedDescendantsCountUp()
    {
      myExpandedDescendantsCount = -1;
      myChildrenOffsetsValid = false;
      if (myParent != null && myParent.IsExpandedDescendantsCountValid)
      {
        myParent.InvalidateExpandedDescendantsCountUp();
      }
    }

    /// <summary>
    /// Adjusts ancestor counts in place; it stops at a stale count, or after updating a collapsed
    /// ancestor, whose rows are hidden from those above.
    /// </summary>
    private void IncrementParentsExpandedDescendants(int increment)
    {
      if (myParent == null) return;
      if (!myParent.IsExpandedDescendantsCountValid) return;

      myParent.myChildrenOffsetsValid = false;
      myParent.myExpandedDescendantsCount += increment;
      if (myParent.IsExpanded)
      {
        myParent.IncrementParentsExpandedDescendants(increment);
      }
    }

    /// <summary>
    /// Each visible child's offset counts the rows before it: earlier siblings plus their expanded
    /// rows. Example: A with two rows below gets 0, the next child B gets 3.
    /// </summary>
    private void EnsureOffsets()
    {
      if (myChildrenOffsetsValid) return;

      EnsureFilteredChildrenList();
      int offset = 0;
      foreach (var node in myFilteredChildren)
      {
        node.myOffset = offset;
        offset += node.EnsureExpandedDescendantsCount() + 1;
      }
      myChildrenOffsetsValid = true;
    }

    private TreeNode ModelToNode(object sourceObject)
    {
      TreeNode node;
      myChildrenCache.TryGetValue(sourceObject, out node);
      return node;
    }
  }
}
