/*
 * Keeps a lazily built, partly cached tree of NodeState objects over an ITreeModelProvider, so a
 * virtualized tree list can map flat visible row offsets to nodes without building the whole
 * model. Expanding and collapsing walk the branch from a node up to the root, adjusting stored
 * visible subtree counts and invalidating sibling local offsets, then report the affected flat row
 * range through VisibleRangeReplaced. FetchRange locates the node at a flat offset by binary
 * search over cached children's local offsets, then walks the visible tree depth-first to collect
 * the following rows. Change notifications from the model's tracker are routed to every NodeState
 * mapped to the changed source object and become count updates and range replacements. Expansion
 * and model replacement run inside ModificationCookie, whose begin and end callbacks raise
 * VisibleRangeChanging, then VisibleRangeChanged and ItemsInvalidated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.Util;
using JetBrains.Util.dataStructures;
using JetBrains.Util.Special;

namespace JetBrains.UI.Avalon.TreeListView.Implementation.VirtualData
{
  public class DataVirtualizingNodeStateProvider : ITreeNodeStateProvider
  {
    /// <summary>
    /// Wraps BeginTransaction and EndTransaction; the tracker's ModelChanging and ModelChanged
    /// handlers open and close it, so each model change is reported as one transaction.
    /// </summary>
    private readonly CookieHelper myCookieHelper;

    private ITreeModelProvider myModel;
    private NodeState myRoot;
    private ITreeModelChangeTracker myChangeTracker;
    private IIterativeTreeModelChangeTracker myIterativeChangeTracker;
    /// <summary>
    /// Maps each tracked source object to the set of NodeState instances showing it, using the
    /// model's equality comparer; a set is needed because one object can appear under several
    /// nodes.
    /// </summary>
    private OneToSetMap<object, NodeState> myModelToNodeMap;

    public DataVirtualizingNodeStateProvider(ITreeModelProvider treeModelProvider)
    {
      myCookieHelper = new CookieHelper(BeginTransaction, EndTransaction);

      // The selection manager is created before UpdateTreeSource because that method clears it
      // first.
      SelectionManager = new TraverseIndexSelectionManager(this);
      UpdateTreeSource(treeModelProvider);
    }

    /// <summary>
    /// The steps run in a fixed order: the old tracker is unsubscribed before the fields are
    /// overwritten, otherwise its handlers would stay attached. A fresh map is also created before
    /// the new root is tracked.
    /// </summary>
    private void UpdateTreeSource(ITreeModelProvider treeModelProvider)
    {
      SelectionManager.Clear();

      if (myRoot != null)
      {
        myRoot.Detach();
      }
      UnsubscribeChanges();

      myModel = treeModelProvider;
      myChangeTracker = treeModelProvider.GetChangeTracker();
      myIterativeChangeTracker = myChangeTracker as IIterativeTreeModelChangeTracker;
      SubscribeChanges();
      
      myModelToNodeMap = new OneToSetMap<object, NodeState>(myModel.GetCustomEqualityComparerOrDefault());
      
      // The root takes source index -1, and it starts with an empty cache, so its children exist
      // only implicitly and its count is simply the number of direct children.
      myRoot = new NodeState(null, this, myModel.Root, -1, true);
      myRoot.VisibleSubtreeCount = GetSourceListCountSafe(myRoot);
      myRoot.CachedChildren = new List<NodeState>();
      StartTracking(myRoot);
    }

    public int VisibleNodeCount
    {
      get
      {
        return (myRoot.ActualVisibleSubtreeCount);
      }
    }

    private NodeState ByObjectPathInternal(IEnumerable<object> objectPath)
    {
      return (NodeState) ByObjectPath(objectPath);
    }

    private NodeState ByIndexPathInternal(IEnumerable<int> indexPath)
    {
      return (NodeState) ByIndexPath(indexPath);
    }

    public ITreeModelProvider Model
    {
      get
      {
        return myModel;
      }
      set
      {
        using (ModificationCookie)
        {
          UpdateTreeSource(value);          
        }
      }
    }

    public ISelectionManager SelectionManager { get; private set; }

    public IFilterSortController FilterSortController
    {
      get { 
        return null;
      }
    }

    public IDisposable ModificationCookie
    {
      get
      {
        return myCookieHelper.Cookie;  
      }
    }

    /// <summary>
    /// A null child list counts as zero, so leaves go through the same code paths as empty
    /// branches.
    /// </summary>
    private int GetSourceListCountSafe(NodeState parent)
    {
      IList source = myModel.GetChildren(parent.SourceObject);
      if (source == null)
      {
        return 0;
      }
      return source.Count;
    }

    private void BeginTransaction()
    {
      OnVisibleRangeChanging();
    }

    private void EndTransaction()
    {
      OnVisibleRangeChanged();
      OnRedrawRequired();
    }

    private void SetIsExpanded(NodeState child, bool state)
    {
      if (state)
      {
        ExpandPath(child);
      }
      else
      {
        CollapsePath(child);
      }
    }

    /// <summary>
    /// Walks from the node upward. Each node gets the running delta added, and each collapsed node
    /// on the way becomes expanded and sets delta to its whole count. Example: the node is
    /// collapsed with 3 children and its expanded parent has 5, so the node becomes expanded, delta
    /// is 3, and the parent goes to 8. If the parent was collapsed too, it expands and delta
    /// becomes 8.
    /// </summary>
    private void ExpandPath(NodeState child)
    {
      using (ModificationCookie)
      {
        // Temporary nodes would not keep their new counts and expansion state, so the branch is
        // put into the cache first.
        EnsureBranchIsCached(child);
        IEnumerable<NodeState> branch = child.SelfAndParentReversedPath(state => state.Parent);
        NodeState prevNodeState = null;
        int delta = 0;
        NodeState changedTreeStateTemp = null;

        foreach (NodeState nodeState in branch)
        {
          nodeState.VisibleSubtreeCount += delta;
          if (!nodeState.IsExpanded)
          {
            nodeState.IsExpanded = true;
            delta = nodeState.VisibleSubtreeCount.Value;
            changedTreeStateTemp = nodeState;
          }
          if (prevNodeState != null)
          {
            // Once a child's count changes, the offsets of cached siblings after it in this node
            // are no longer valid.
            NodeState.FindResult findResult = nodeState.FindCachedBySourceIndex(prevNodeState.SourceIndex);
            nodeState.InvalidateTreeLocalOffsets(findResult.Index);
          }
        
          prevNodeState = nodeState;
        }

        // Only the topmost node that changed from collapsed is reported, because its delta already
        // covers every row newly shown beneath it; nothing is raised when the whole branch was
        // already expanded.
        if (changedTreeStateTemp != null)
        {
          RaiseVisibleRangeReplace(changedTreeStateTemp.Parent, changedTreeStateTemp.SourceIndex, 0, delta);
        }
      }
    }

    /// <summary>
    /// GetCachedOrNewChild can return temporary nodes that are not in their parent's cache.
    /// Starting at the given node and stopping at the first cached one, each temporary node gets
    /// its direct child count and is inserted into its parent's cache.
    /// </summary>
    private void EnsureBranchIsCached(NodeState last)
    {
      IEnumerable<NodeState> branch = last.SelfAndParentReversedPath(state => state.Parent);
      foreach (NodeState nodeState in branch.TakeWhile(nodeState => nodeState.IsTemporary))
      {
        nodeState.VisibleSubtreeCount = GetSourceListCountSafe(nodeState);
        int index = nodeState.Parent.EnsureChildIsCached(nodeState);
        nodeState.Parent.InvalidateTreeLocalOffsets(index);
      }
    }

    /// <summary>
    /// The early return keeps an already collapsed node from having its count subtracted from its
    /// ancestors a second time.
    /// </summary>
    private void CollapsePath(NodeState nodeToCollapse)
    {
      if (!nodeToCollapse.IsExpanded)
        return;

      var path = nodeToCollapse.SelfAndParentReversedPath(state => state.Parent);

      using (ModificationCookie)
      {
        nodeToCollapse.IsExpanded = false;

        NodeState prev = nodeToCollapse;
        // The collapsed node keeps its stored count, which lets a later ExpandPath restore the
        // rows without recounting.
        int delta = nodeToCollapse.VisibleSubtreeCount.Value;
        foreach (NodeState nodeState in path.Skip(1))
        {
          int prevInd = nodeState.CachedChildren.IndexOf(prev);
          nodeState.InvalidateTreeLocalOffsets(prevInd);
          nodeState.VisibleSubtreeCount -= delta;
          prev = nodeState;
          // A collapsed ancestor has its own stored count reduced, but the ancestors above it
          // never counted its subtree, so the walk stops there.
          if (!nodeState.IsExpanded)
            break;
        }

        // Reports delta rows removed right after the collapsed node's own row.
        RaiseVisibleRangeReplace(nodeToCollapse.Parent, nodeToCollapse.SourceIndex, delta, 0);
      }
    }

    #region ITreeNodeStateProvider Members
    
    public INodeState Root
    {
      get { return myRoot; }
    }

    public TreeNodeStateProviderOptions Options
    {
      get
      {
        throw new NotImplementedException("TO BD");
      }
      set
      {
        throw new NotImplementedException("TO BD");
      }
    }

    /// <summary>
    /// The caller's node may be a non-cached copy from FetchRange, so it is resolved to the
    /// internal instance through its index path.
    /// </summary>
    public void SetIsExpanded(INodeState nodeState, bool state)
    {
      NodeState internalNodeState = PublicNodeToInternal(nodeState);
      SetIsExpanded(internalNodeState, state);
    }

    public void ExpandAll(INodeState node, Predicate<INodeState> expandDescendants)
    {
      using (ModificationCookie)
      {
        NodeState nodeState = PublicNodeToInternal(node);
        ExpandRecursive(nodeState, expandDescendants);
      }
    }

    /// <summary>
    /// Descends only when the model reports children and the predicate allows it; each child is
    /// reached through node.Children once this node is expanded.
    /// </summary>
    private void ExpandRecursive(NodeState node, Predicate<INodeState> expandDescendants)
    {
      SetIsExpanded(node, true);
      if (!myModel.HasChildren(node.SourceObject) || !expandDescendants(node))
        return;

      IEnumerable<INodeState> children = node.Children;
      foreach (NodeState child in children)
        ExpandRecursive(child, expandDescendants);
    }

    public void CollapseAll(INodeState node)
    {
      using (ModificationCookie)
      {
        throw new NotImplementedException();
      }
    }

    /// <summary>
    /// Builds the Index values from just below the root down to the node; the root is skipped
    /// because ByIndexPath starts its aggregation at myRoot.
    /// </summary>
    private NodeState PublicNodeToInternal(INodeState nodeState)
    {
      IEnumerable<int> path =
        nodeState.SelfAndParentReversedPath(node => node.Parent).Reverse()
          .Skip(1).Select(n => n.Index);
      return ByIndexPathInternal(path);
    }

    /// <summary>
    /// Each path step resolves a child through GetCachedOrNewChild, so the result may be a
    /// temporary node; an empty path yields the root.
    /// </summary>
    public INodeState ByObjectPath(IEnumerable<object> path)
    {
      return path.Aggregate(myRoot, (current, o) => current.GetCachedOrNewChild(o));
    }

    public INodeState ByIndexPath(IEnumerable<int> path)
    {
      return path.Aggregate(myRoot, (current, o) => current.GetCachedOrNewChild(o));
    }

    public void CollapseAll()
    {
      throw new NotImplementedException("TODO");
    }

    public int TraverseIndex(INodeState node)
    {
      return TraverseIndex(node.GetIndexPath());
    }

    /// <summary>
    /// Sums LocalOffset + 1 per level and returns the node's flat row index, or -1 when an ancestor
    /// on the path is collapsed or an index is past its child count. Example: path [2,0] where
    /// child 2 has LocalOffset 2 gives offset 3, then its first child (LocalOffset 0) gives 4, and
    /// the result is row 3. An empty path gives -1, the root's position.
    /// </summary>
    public int TraverseIndex(IEnumerable<int> indexPath)
    {
      NodeState nodeState = myRoot;

      int offset = 0;
      foreach (int index in indexPath)
      {
        if (!nodeState.IsExpanded)
          return -1;

        if (GetSourceListCountSafe(nodeState) <= index)
          return -1;
        
        NodeState child = nodeState.GetCachedOrNewChild(index);
        offset += child.LocalOffset + 1;

        nodeState = child;
      }
      return offset - 1;
    }

    /// <summary>
    /// The node at offset is returned first, followed by up to count-1 visible rows, so even a
    /// count of 0 yields one node. ToList runs the lazy walk at once, while the cache is in its
    /// current state.
    /// </summary>
    public IEnumerable<INodeState> FetchRange(int offset, int count)
    {
      List<NodeState> nodePath = FindByTraverseIndex(myRoot, new List<NodeState>(), offset);
      NodeState anchor = nodePath.Last();
      IEnumerable<INodeState> visibleNodes = IterateVisible(anchor, count-1);
      return new[] { anchor.CreateNonCachedCopy() }.Concat(visibleNodes).ToList(); 
    }

    /// <summary>
    /// A pre-order walk as a small state machine. Down moves to the first child; if there is none,
    /// Right moves to the next sibling; if that fails, Up climbs to the parent and tries Right
    /// again. Every successful Right goes back to Down. A parent reached by Up is not yielded
    /// again, because it came before its children.
    /// </summary>
    private IEnumerable<INodeState> IterateVisible(NodeState anchor, int count)
    {
      var moveState = MoveState.Down;
      while (count > 0)
      {
        switch (moveState)
        {
        case MoveState.Right:
          {
            NodeState newAnchor = MoveRight(anchor);
            if (newAnchor == null)
            {
              moveState = MoveState.Up;
            }
            else
            {
              yield return newAnchor.CreateNonCachedCopy();
              count--;
              anchor = newAnchor;
              moveState = MoveState.Down;
            }
            break;
          }
        case MoveState.Down:
          {
            NodeState newAnchor = MoveDown(anchor);
            if (newAnchor == null)
            {
              moveState = MoveState.Right;
            }
            else
            {
              yield return newAnchor.CreateNonCachedCopy();
              count--;
              anchor = newAnchor;
            }
            break;
          }
        case MoveState.Up:
          {
            NodeState newAnchor = anchor.Parent;
            if (newAnchor == null)
              yield break;
            
            anchor = newAnchor;
            moveState = MoveState.Right;
            break;
          }
        }
      }
    }

    /// <summary>
    /// Returns null for the root and for the last child in its parent's source list.
    /// </summary>
    private NodeState MoveRight(NodeState anchor)
    {
      if (anchor.Parent == null)
        return null;
      int sourceCount = GetSourceListCountSafe(anchor.Parent);
      if (anchor.SourceIndex == sourceCount - 1)
        return null;
      return anchor.Parent.GetCachedOrNewChild(anchor.SourceIndex + 1);
    }

    private NodeState MoveDown(NodeState anchor)
    {
      if (!anchor.IsExpanded)
        return null;

      if (GetSourceListCountSafe(anchor) == 0)
        return null;

      return anchor.GetCachedOrNewChild(0);
    }

    /// <summary>
    /// Binary-searches the cached children of parentNode by LocalOffset. When the cache is null,
    /// every child is an uncached collapsed row, so the offset is used directly as the source
    /// index.
    /// </summary>
    private static List<NodeState> FindByTraverseIndex(NodeState parentNode, List<NodeState> path, int offset)
    {
      List<NodeState> nodeStates = parentNode.CachedChildren;

      bool isFound = true;
      int pos = nodeStates == null ? -1 : nodeStates.BinarySearch(offset, state => state.LocalOffset, out isFound);

      if (!isFound)
      {
        path.Add(nodeStates[pos]);
        return path;
      }
        
      if (pos == 0 || pos == -1)
      {
        NodeState myCurrent = parentNode.GetCachedOrNewChild(offset);
        path.Add(myCurrent);
        return path;
      }

      // prevNode is the cached child before the search position, and startOffsetOfSubtree is the
      // first row after prevNode and its visible subtree.
      NodeState prevNode = nodeStates[pos - 1];
      
      var startOffsetOfSubtree = prevNode.LocalOffset + prevNode.ActualVisibleSubtreeCount + 1;
      bool areInSubtree = (offset >= startOffsetOfSubtree);
      if (areInSubtree)
      {
        // The target is an uncached sibling after prevNode. Example: SourceIndex 3, LocalOffset 4,
        // subtree 2 gives start 7, so offset 8 maps to source index 5.
        int sourceIndex = (prevNode.SourceIndex + offset - startOffsetOfSubtree) + 1;
        NodeState moved = parentNode.GetCachedOrNewChild(sourceIndex);
        path.Add(moved);
        return path;
      }
      else
      {
        // The offset falls inside prevNode's subtree, so the search recurses with the offset
        // relative to it: LocalOffset 4 and offset 6 give 1.
        var newPos = offset - prevNode.LocalOffset - 1;
        path.Add(prevNode);
        return FindByTraverseIndex(prevNode, path, newPos);
      }
    }
    #endregion

    /// <summary>
    /// Nothing is raised while parent or any ancestor is collapsed, since those rows are not
    /// visible. prevSourceIndex -1 anchors the change at parent itself; otherwise it is anchored at
    /// that child. The root has no row, so its offset stays -1, and the event starts at the row
    /// after the anchor. Zero-length changes are not reported.
    /// </summary>
    private void RaiseVisibleRangeReplace(NodeState parent, int prevSourceIndex, int oldLen, int newLen)
    {
      if (
        parent.SelfAndParentReversedPath(state => state.Parent)
          .Any(nodeState => !nodeState.IsExpanded))
        return;

      NodeState child = prevSourceIndex == -1 ? parent : parent.GetCachedOrNewChild(prevSourceIndex);

      int offset = -1;

      if (!ReferenceEquals(child, myRoot))
      {
        offset =
          TraverseIndex(child.GetIndexPath());
      }

      if (newLen > 0 || oldLen > 0)
        OnVisibleRangeReplaced(offset + 1, oldLen, newLen);
    }

    /// <summary>
    /// Without cached children, only the counts change. With a cache, cached children from the
    /// insertion point on are shifted by count, and counts and offsets are updated from there.
    /// Inserting at source index 0 anchors the event at the owner itself.
    /// </summary>
    private void OnAdd(NodeState owner, int offset, int count)
    {
      if (!owner.HasCachedChildren)
      {
        owner.UpdateVisibleDescendatsCount(0, count);
      }
      else
      {
        int arrayOffset = owner.FindCachedBySourceIndex(offset).Index;
        owner.IncrementSourceIndeces(arrayOffset, count);
        owner.UpdateVisibleDescendatsCount(arrayOffset, count);
      }

      RaiseVisibleRangeReplace(owner, offset - 1, 0, count);
    }

    /// <summary>
    /// Cached children in the removed range are dropped, and their visible subtrees are added to
    /// the removed row count. Example: removing 2 children when one of them has 3 visible
    /// descendants removes 5 rows.
    /// </summary>
    private void OnRemove(NodeState owner, int offset, int count)
    {
      if (!owner.HasCachedChildren)
      {
        owner.UpdateVisibleDescendatsCount(0, -count);
        RaiseVisibleRangeReplace(owner, offset - 1, count, 0);
      }
      else
      {
        NodeState.FindResult prevIndex = owner.FindCachedBySourceIndex(offset);
        int allItemsInSubtreeCount = count;

        int i = prevIndex.Index;
        while (i < owner.CachedChildren.Count)
        {
          // i is not advanced because RemoveCachedChildAt shifts the next child into position i.
          NodeState childState = owner.CachedChildren[i];
          bool between = offset <= childState.SourceIndex && childState.SourceIndex < offset + count;
          if (!between)
            break;
          allItemsInSubtreeCount += childState.ActualVisibleSubtreeCount;
          owner.RemoveCachedChildAt(i);
        }
        // Cached children after the removed block move their source indices back by count.
        owner.IncrementSourceIndeces(i, -count);
        owner.UpdateVisibleDescendatsCount(i, -allItemsInSubtreeCount);
        RaiseVisibleRangeReplace(owner, offset - 1, allItemsInSubtreeCount, 0);
      }
    }

    /// <summary>
    /// Cached children are kept only when the object at their old source index still compares equal
    /// under the model's comparer. If the model now returns no list, newSourceCount is 0, and the
    /// count check drops every child before sources is ever indexed.
    /// </summary>
    private void OnReset(NodeState owner, ResetType resetType)
    {
      IList sources = myModel.GetChildren(owner.SourceObject);
      int newSourceCount = GetSourceListCountSafe(owner);
      
      if (!owner.HasCachedChildren)
      {
        int oldSubtreeCount = owner.VisibleSubtreeCount.Value;
        owner.UpdateVisibleDescendatsCount(0, newSourceCount - oldSubtreeCount);
        RaiseVisibleRangeReplace(owner, -1, oldSubtreeCount, newSourceCount);
      }
      else
      {
        // The cache is copied because children are removed from it during the loop.
        List<NodeState> oldChildren = owner.CachedChildren.ToList();
        IEqualityComparer<object> comparer = myModel.GetCustomEqualityComparerOrDefault();

        foreach (NodeState child in oldChildren)
        {
          int sourceIndex = child.SourceIndex;
          if (sourceIndex >= newSourceCount || !comparer.Equals(sources[sourceIndex], child.SourceObject))
          {
            owner.RemoveCachedChildAt(owner.CachedChildren.IndexOf(child));
          }
        }

        int allVisibleBeforeOnChildren = owner.VisibleSubtreeCount.Value;
        // UpdateVisibleDescendatsCount takes a delta, so the old total is subtracted first and the
        // new total of child rows plus the kept children's subtrees is then added.
        owner.UpdateVisibleDescendatsCount(0, -allVisibleBeforeOnChildren);
        
        int allVisibleAfterOnChildren = owner.HasCachedChildren ? owner.CachedChildren.Sum(ts => ts.ActualVisibleSubtreeCount) : 0;
        owner.UpdateVisibleDescendatsCount(0, newSourceCount + allVisibleAfterOnChildren);

        RaiseVisibleRangeReplace(owner, -1, allVisibleBeforeOnChildren, newSourceCount + allVisibleAfterOnChildren);
      }
    }

    #region Change tracking

    /// <summary>
    /// Tracking is reference-counted per source object: the tracker is told to start only for the
    /// first node showing an object and to finish only when the last one goes. Both steps do
    /// nothing if the tracker does not implement ITrackingAware.
    /// </summary>
    internal void StartTracking(NodeState node)
    {
      ITrackingAware myTracker = myChangeTracker as ITrackingAware;
      if (myTracker == null)
      {
        return;
      }

      object __obj = node.SourceObject;
      myModelToNodeMap.Add(__obj, node);
      if (myModelToNodeMap[__obj].Count == 1)
      {
        myTracker.StartTracking(node.SourceObject);
      }
    }

    internal void FinishTracking(NodeState node)
    {
      ITrackingAware myTracker = myChangeTracker as ITrackingAware;
      if (myTracker == null)
      {
        return;
      }

      object __obj = node.SourceObject;
      myModelToNodeMap.Remove(__obj, node);
      if (myModelToNodeMap[__obj].Count == 0)
      {
        myTracker.FinishTracking(node.SourceObject);
      }

    }

    /// <summary>
    /// Reset and ModelChanging/ModelChanged come from any tracker; insert, remove and replace
    /// events are handled only when it is an IIterativeTreeModelChangeTracker.
    /// </summary>
    private void SubscribeChanges()
    {
      if (myChangeTracker == null)
        return;

      //Subscribe change events
      myChangeTracker.NotifyReset += TrackerOnNotifyReset;
      myChangeTracker.ModelChanging += TrackerOnModelChanging;
      myChangeTracker.ModelChanged += TrackerOnModelChanged;

      if (myIterativeChangeTracker == null)
        return;

      myIterativeChangeTracker.NotifyInsert += TrackerOnNotifyInsert;
      myIterativeChangeTracker.NotifyRemove += TrackerOnNotifyRemove;
      myIterativeChangeTracker.NotifyReplace += TrackerOnNotifyReplace;
    }

    private void UnsubscribeChanges()
    {
      if (myChangeTracker == null)
        return;

      myChangeTracker.NotifyReset -= TrackerOnNotifyReset;
      myChangeTracker.ModelChanging -= TrackerOnModelChanging;
      myChangeTracker.ModelChanged -= TrackerOnModelChanged;

      if (myIterativeChangeTracker == null)
        return;

      myIterativeChangeTracker.NotifyInsert -= TrackerOnNotifyInsert;
      myIterativeChangeTracker.NotifyRemove -= TrackerOnNotifyRemove;
      myIterativeChangeTracker.NotifyReplace -= TrackerOnNotifyReplace;
    }


    private void TrackerOnModelChanging(ITreeModelChangeTracker modelChangeTracker)
    {
      myCookieHelper.Open();
    }

    private void TrackerOnModelChanged(ITreeModelChangeTracker modelChangeTracker)
    {
      myCookieHelper.Close();
    }

    private void TrackerOnNotifyRemove(IIterativeTreeModelChangeTracker tracker, object owner, int offset, int count)
    {
      ApplyChange(owner, node => OnRemove(node, offset, count));
    }

    private void TrackerOnNotifyInsert(IIterativeTreeModelChangeTracker tracker, object owner, int offset, int count)
    {
      ApplyChange(owner, node => OnAdd(node, offset, count));
    }

    /// <summary>
    /// A replace is applied as a removal followed by an insertion of the same range, so cached
    /// children in that range are dropped and their rows are reported again.
    /// </summary>
    private void TrackerOnNotifyReplace(IIterativeTreeModelChangeTracker tracker, object owner, int offset, int count)
    {
      ApplyChange(owner, node =>
                         {
                           OnRemove(node, offset, count);
                           OnAdd(node, offset, count);
                         });
    }

    private void TrackerOnNotifyReset(ITreeModelChangeTracker tracker, object owner, ResetType resetType)
    {
      ApplyChange(owner, state => OnReset(state, resetType));
    }


    private void ApplyChange(object owner, Action<NodeState> action)
    {
      // Materializing all the change listeners, to leave the enumeration unaffected by subsequent listeners modification
      ICollection<NodeState> states = NodesByModel(owner);
      var materalizedStates = states.ToList();

      // The Contains check skips nodes that an earlier action in this loop removed from the map.
      foreach (NodeState state in materalizedStates)
      {
        if (states.Contains(state))
          action(state);
      }
    }

    private ICollection<NodeState> NodesByModel(object owner)
    {
      // A null owner stands for root-level changes, which are keyed by the root's source object.
      object modelOwner = owner ?? myRoot.SourceObject;
      return myModelToNodeMap[modelOwner];
    }

    #endregion

    #region Events

    /// <summary>
    /// Raised from EndTransaction, after VisibleRangeChanged, when a modification cookie closes.
    /// </summary>
    public event Action<ITreeNodeStateProvider> ItemsInvalidated;

    private void OnRedrawRequired()
    {
      Action<ITreeNodeStateProvider> handler = ItemsInvalidated;
      if (handler != null)
        handler(this);
    }

    internal event Action<ITreeNodeStateProvider> VisibleRangeChanging;

    private void OnVisibleRangeChanging()
    {
      Action<ITreeNodeStateProvider> handler = VisibleRangeChanging;
      if (handler != null)
        handler(this);
    }

    internal event Action<ITreeNodeStateProvider> VisibleRangeChanged;

    private void OnVisibleRangeChanged()
    {
      Action<ITreeNodeStateProvider> handler = VisibleRangeChanged;
      if (handler != null)
        handler(this);
    }

    /// <summary>
    /// Arguments are the first affected flat row, the number of rows removed there and the number
    /// of rows inserted.
    /// </summary>
    internal event RangeReplaceDelegate VisibleRangeReplaced;

    private void OnVisibleRangeReplaced(int offset, int oldlen, int newlen)
    {
      RangeReplaceDelegate handler = VisibleRangeReplaced;
      if (handler != null)
        handler(this, offset, oldlen, newlen);
    }

    #endregion

    /// <summary>
    /// The direction of the next step IterateVisible tries.
    /// </summary>
    private enum MoveState
    {
      Right,
      Down,
      Up
    }
  }
}
