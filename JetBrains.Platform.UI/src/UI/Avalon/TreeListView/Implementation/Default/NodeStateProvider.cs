/*
 * Keeps the expansion, sort, filter and selection state of a tree view built over an
 * ITreeModelProvider. Setting Model creates a root TreeNode, subscribes to the model's change
 * tracker, and maps each tracked source object to the set of nodes showing it, so that reset,
 * insert, remove and replace notifications reach every such node. Filtering caches a visibility
 * state per source object: an object is visible if it is the model root, passes the filter, or has
 * a visible descendant. Changes run inside a modification cookie whose helper is built with
 * BeginTransaction and EndTransaction; EndTransaction rebuilds the tree, raises ItemsInvalidated
 * and closes the selection cookie.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Avalon.TreeListView.Implementation.Default {
  /// <summary>
  /// Provides implementation for <see cref="ITreeNodeStateProvider"/>
  /// </summary>
  public class NodeStateProvider : ITreeNodeStateProvider, IFilterSortController {
    private ITreeModelProvider myModel;
    private ITreeModelChangeTracker myChangeTracker;
    private IIterativeTreeModelChangeTracker myIterativeChangeTracker;
    private TreeNode myRoot;
    /// <summary>
    /// One source object may be shown by several nodes, so it maps to a set. The map uses the
    /// model's equality comparer, so a change notification for an owner reaches every node whose
    /// source object is equal to it.
    /// </summary>
    private OneToSetMap<object, TreeNode> myModelToNodeMap;
    private ISortDescriptor mySortDescriptor;
    private IFilterDescriptor myFilterDescriptor;
    /// <summary>
    /// Incremented on every ApplySort and ApplyFilter call, removals included.
    /// </summary>
    internal int SortTimeStamp;
    internal int FilterTimeStamp;
    private SortOrder mySortOrder = SortOrder.Ascending;

    /// <summary>
    /// Visibility cache keyed by source object with the model's comparer, filled only while a
    /// filter is set. It is replaced when the model or filter changes, and single entries are
    /// dropped by InvalidateVisibilityUp and RemoveFromVisibility.
    /// </summary>
    private Dictionary<object,VisibilityState> myModelVisibility;


    private readonly SelectionManager mySelectionManager;
    private bool myIsModelChanging;
    private readonly CookieHelper myCookieHelper;

    /// <summary>
    /// The cookie helper must exist before Model is assigned, because the Model setter opens
    /// ModificationCookie.
    /// </summary>
    public NodeStateProvider(ITreeModelProvider treeProvider) {
      Options = new TreeNodeStateProviderOptions(false, null);
      myCookieHelper = new CookieHelper(BeginTransaction, EndTransaction);
      mySelectionManager = new SelectionManager();
      Model = treeProvider;
    }

    private bool ModelEquals(object first, object second) {
      return myModel.GetCustomEqualityComparerOrDefault().Equals(first, second);
    }

    /// <summary>
    /// Per-object filter result plus a count of visible descendants, used to decide whether a node
    /// that fails the filter is still shown.
    /// </summary>
    class VisibilityState {
      readonly bool myIsSelfVisible;
      public VisibilityState(bool isSelfVisible) {
        myIsSelfVisible = isSelfVisible;
      }

      public bool IsVisible {
        get { return myIsSelfVisible || VisibleDescendants > 0; }
      }

      public int VisibleDescendants { get; set; }
      /// <summary>
      /// This is the node's contribution to its parent's VisibleDescendants: 1 if the node itself
      /// is visible, and its deeper visible nodes are then not added; otherwise its own
      /// VisibleDescendants. A hidden node with two visible children contributes 2, and a visible
      /// node with five visible descendants contributes 1.
      /// </summary>
      public int SelfAndDescendants {
        get {
          if (!myIsSelfVisible) return VisibleDescendants;
          return 1;
        } 
      }
    }

    /// <summary>
    /// Ancestors are invalidated too because their descendant counts include this subtree. Each
    /// node's filtered child list is dropped as well, so the next query recalculates both the cache
    /// and the lists.
    /// </summary>
    private void InvalidateVisibilityUp(TreeNode node) {
      foreach (var treeNode in node.SelfAndParentReversedPath(n => n.ParentTreeNode)) {
        myModelVisibility.Remove(treeNode.SourceObject);
        treeNode.DropFilteredChildren();
      }
    }

    internal void RemoveFromVisibility(TreeNode treeNode) {
      myModelVisibility.Remove(treeNode.SourceObject);
    }

    /// <summary>
    /// Requires myFilterDescriptor to be non-null, which every caller checks first. The model root
    /// is always visible. The state is cached before recursing, so an object met again during the
    /// same walk returns its cached entry instead of recursing.
    /// </summary>
    private VisibilityState CalculateVisibility(object root) {
      var isVisible = ModelEquals(root, myModel.Root) || myFilterDescriptor.PassesFilter(root);
      var visibilityState = GetModelVisibilityState(root);
      if (visibilityState != null)
        return visibilityState;
      visibilityState = new VisibilityState(isVisible);
      myModelVisibility.Add(root, visibilityState);
      // A null child list from GetChildren counts as no children.
      var children = myModel.HasChildren(root) ? myModel.GetChildren(root): EmptyArray<object>.Instance;
      // With child A passing the filter and child B failing but having one passing child, the sum
      // is 1 + 1 = 2.
      var visibleDescendantCount = children == null ? 0 : children.Cast<object>().Sum(o => CalculateVisibility(o).SelfAndDescendants);
      visibilityState.VisibleDescendants = visibleDescendantCount;
      return visibilityState;
    }

    private VisibilityState EnsureVisibiltyCalculated(object sourceObject) {
      var res = GetModelVisibilityState(sourceObject);
      return res ?? CalculateVisibility(sourceObject);
    }

    private VisibilityState GetModelVisibilityState(object root) {
      VisibilityState res;
      myModelVisibility.TryGetValue(root, out res);
      return res;
    }


    public ITreeModelProvider Model {
      get { return myModel; }
      set {
        using (ModificationCookie) {
          ChangeModel(value);
        }
      }
    }

    /// <summary>
    /// The order matters. The old root is detached and the old tracker unsubscribed before myModel
    /// is replaced. The node map uses the new model's comparer. The visibility cache is reset
    /// before RefreshTree reads it. A previously applied filter or sort descriptor stays in effect
    /// for the new model.
    /// </summary>
    private void ChangeModel(ITreeModelProvider treeProvider) {

      if (treeProvider == null) {
        throw new ArgumentNullException("treeProvider", "Setting model to null is not suported");
      }
      if (myRoot != null) {
        myRoot.Detach();
      }
      UnsubsribeChanges();
      myModel = treeProvider;
      myModelToNodeMap = new OneToSetMap<object, TreeNode>(myModel.GetCustomEqualityComparerOrDefault());
      SubscribeChanges();
      myRoot = new TreeNode(this, myModel.Root, null) { IsAttached = true };
      SetIsExpanded(myRoot, true);

      myModelVisibility = new Dictionary<object, VisibilityState>(myModel.GetCustomEqualityComparerOrDefault());
      RefreshTree();
    }


    /// <summary>
    /// A tracker is optional. The insert, remove and replace events are wired only when the tracker
    /// also implements IIterativeTreeModelChangeTracker.
    /// </summary>
    private void SubscribeChanges() {
      myChangeTracker = myModel.GetChangeTracker();
      if (myChangeTracker == null) return;
      myChangeTracker.ModelChanging += OnModelChanging;
      myChangeTracker.NotifyReset += ChangeTrackerOnNotifyReset;
      myChangeTracker.ModelChanged += OnModelChanged;
      myIterativeChangeTracker = myChangeTracker as IIterativeTreeModelChangeTracker;
      if (myIterativeChangeTracker == null) return;
      myIterativeChangeTracker.NotifyInsert += IterativeChangeTrackerOnNotifyInsert;
      myIterativeChangeTracker.NotifyRemove += IterativeChangeTrackerOnNotifyRemove;
      myIterativeChangeTracker.NotifyReplace += IterativeChangeTrackerOnNotifyReplace;
    }

    private void UnsubsribeChanges() {
      if (myChangeTracker == null) return;
      myChangeTracker.ModelChanging -= OnModelChanging;
      myChangeTracker.NotifyReset -= ChangeTrackerOnNotifyReset;
      myChangeTracker.ModelChanged -= OnModelChanged;
      if (myIterativeChangeTracker == null) return;
      myIterativeChangeTracker.NotifyInsert -= IterativeChangeTrackerOnNotifyInsert;
      myIterativeChangeTracker.NotifyRemove -= IterativeChangeTrackerOnNotifyRemove;
      myIterativeChangeTracker.NotifyReplace -= IterativeChangeTrackerOnNotifyReplace;
    }

    /// <summary>
    /// Offset and count are not used: every node showing the owner refreshes all of its direct
    /// children.
    /// </summary>
    private void IterativeChangeTrackerOnNotifyReplace(IIterativeTreeModelChangeTracker tracker, object owner, int offset, int count) {
      ApplyChange(owner, node => { ResetNode(node, ResetType.ResetChildren); });
    }

    private void IterativeChangeTrackerOnNotifyRemove(IIterativeTreeModelChangeTracker tracker, object owner, int offset, int count) {
      ApplyChange(owner, node => ResetNode(node, ResetType.ResetChildren));
    }

    private void IterativeChangeTrackerOnNotifyInsert(IIterativeTreeModelChangeTracker tracker, object owner, int offset, int count) {
      ApplyChange(owner, node => ResetNode(node, ResetType.ResetChildren));
    }

    /// <summary>
    /// ResetChildren refreshes only the direct children; any other reset type invalidates the whole
    /// subtree. Either way, the cached visibility from the node up to the root is dropped.
    /// </summary>
    private void ResetNode(TreeNode node, ResetType resetType) {
      if (resetType == ResetType.ResetChildren)
        node.RefreshDirectChildren();
      else
        node.IndalidateSubtree();
      InvalidateVisibilityUp(node);
    }

    internal void EnsureTracked(TreeNode node) {
      if (!myModelToNodeMap.ContainsPair(node.SourceObject, node)) {
        StartTracking(node);
      }
    }

    /// <summary>
    /// This reference-counts nodes per source object. The tracker is told to start tracking only
    /// when the first node for an object is added. For example, if two nodes show X, the first add
    /// brings the count to 1 and starts tracking, and the second add does nothing more.
    /// </summary>
    private void StartTracking(TreeNode node) {
      myModelToNodeMap.Add(node.SourceObject, node);
      var forwardTracker = myChangeTracker as ITrackingAware;
      if (forwardTracker != null && myModelToNodeMap[node.SourceObject].Count == 1) {
        forwardTracker.StartTracking(node.SourceObject);
      }
    }

    /// <summary>
    /// Returns early for objects that were never tracked. The tracker is told to finish tracking
    /// only once the last node for the object is removed.
    /// </summary>
    internal void FinishTracking(TreeNode node) {
      var sourceObject = node.SourceObject;
      if (!myModelToNodeMap.ContainsKey(sourceObject)) return;

      myModelToNodeMap.Remove(sourceObject, node);
      var forwardTracker = myChangeTracker as ITrackingAware;
      if (forwardTracker != null && myModelToNodeMap[sourceObject].Count == 0) {
        forwardTracker.FinishTracking(node.SourceObject);
      }
    }


    private void ChangeTrackerOnNotifyReset(ITreeModelChangeTracker tracker, object owner, ResetType resetType) {
      ApplyChange(owner, node => ResetNode(node, resetType));
    }

    /// <summary>
    /// The node set is copied first, so actions that add or remove tracked nodes do not change the
    /// collection being enumerated.
    /// </summary>
    private void ApplyChange(object owner, Action<TreeNode> action) {
      var treeNodes = myModelToNodeMap[owner].ToList();
      treeNodes.ForEach(node => action(node));
    }


    /// <summary>
    /// The model's changing and changed events bracket a cookie, so all notifications between them
    /// end in a single refresh in EndTransaction.
    /// </summary>
    private void OnModelChanging(ITreeModelChangeTracker treeModelChangeTracker) {
      myIsModelChanging = true;
      myCookieHelper.Open();
    }

    private void OnModelChanged(ITreeModelChangeTracker treeModelChangeTracker) {
      myIsModelChanging = false;
      myCookieHelper.Close();
    }


    private void BeginTransaction() {
      mySelectionManager.Cookie.Open();
    }

    private void EndTransaction() {
      // The tree is rebuilt before listeners hear ItemsInvalidated, and the selection cookie
      // closes last.
      RefreshTree();
      InvokeItemsInvalidated();
      mySelectionManager.Cookie.Close();
    }

    /// <summary>
    /// Only cache entries that were invalidated are recalculated, because CalculateVisibility
    /// returns cached states as they are.
    /// </summary>
    private void RefreshTree() {
      if (myFilterDescriptor != null)
        CalculateVisibility(myModel.Root);
      myRoot.Rebuild();
    }

    #region ITreeNodeStateProvider

    public INodeState Root {
      get {
        return myRoot;
      }
    }

    public TreeNodeStateProviderOptions Options { get; set; }

    /// <summary>
    /// Collapsing also removes the node's descendants from the selection, so no hidden node stays
    /// selected.
    /// </summary>
    public void SetIsExpanded(INodeState nodeState, bool state) {
      using (ModificationCookie) {
        var treeNode = AsTreeNode(nodeState);
        if (state) {
          treeNode.Expand();
        } else {
          treeNode.Collapse();
          treeNode.RemoveDescendatsFromSelection();
        }
      }
    }

    public void ExpandAll(INodeState node, Predicate<INodeState> expandDescendants) {
      using (ModificationCookie) {
        var treeNode = AsTreeNode(node);
        treeNode.ExpandAll(expandDescendants);
      }
    }

    public void CollapseAll(INodeState node) {
      using (ModificationCookie) {
        var treeNode = AsTreeNode(node);
        treeNode.CollapseAll();
        treeNode.RemoveDescendatsFromSelection();
      }
    }

    /// <summary>
    /// Only TreeNode instances are accepted; any other INodeState throws InvalidCastException.
    /// </summary>
    private static TreeNode AsTreeNode(INodeState nodeState) {
      return (TreeNode) nodeState;
    }

    /// <summary>
    /// The offset is a traverse index among visible nodes. Fewer than count nodes come back when
    /// the end is reached.
    /// </summary>
    public IEnumerable<INodeState> FetchRange(int offset, int count) {
      var node = myRoot.NodeByTraverseIndex(offset);
      return node.IterateVisible().Take(count);
    }

    /// <summary>
    /// Starting from the root, each index selects a child of the node found in the previous step.
    /// </summary>
    public INodeState ByIndexPath(IEnumerable<int> indexPath) {
      return indexPath.Aggregate(myRoot, (treeNode, index) => treeNode.FindChild(index));
    }

    public INodeState ByObjectPath(IEnumerable<object> objectPath) {
      return objectPath.Aggregate(myRoot, (treeNode, sourceObject) => treeNode.FindChild(sourceObject));
    }

    public int VisibleNodeCount {
      get {
        return myRoot.EnsureExpandedDescendantsCount();
      }
    }

    public int TraverseIndex(INodeState node) {
      var treeNode = AsTreeNode(node);
      return treeNode.TraverseIndex();
    }

    public event Action<ITreeNodeStateProvider> ItemsInvalidated;


    /// <summary>
    /// The handler is copied to a local before the null check, so it is not read twice.
    /// </summary>
    public void InvokeItemsInvalidated() {
      var handler = ItemsInvalidated;
      if (handler != null) handler(this);
    }

    #endregion


    public ISelectionManager SelectionManager {
      get { return mySelectionManager; }
    }

    public IFilterSortController FilterSortController {
      get { return this; }
    }


    public IDisposable ModificationCookie {
      get {
        return myCookieHelper.Cookie;
      }
    }

    public bool SupportsSort() {
      return true;
    }

    public void ApplySort(ISortDescriptor sortDescriptor, SortOrder sortOrder) {
      if (sortDescriptor == null) throw new ArgumentException("sortDescriptor==null");
      ApplySortPrivate(sortDescriptor, sortOrder);
    }

    /// <summary>
    /// Inside an open cookie only the descriptor, order and timestamp are stored; the re-sort and
    /// the event are skipped here.
    /// </summary>
    private void ApplySortPrivate(ISortDescriptor sortDescriptor, SortOrder sortOrder) {
      mySortDescriptor = sortDescriptor;
      mySortOrder = sortOrder;
      SortTimeStamp++;
      if (myCookieHelper.IsTaken) return;
      myRoot.SortExpandedSubtree();
      InvokeItemsInvalidated();
    }

    public void RemoveSort() {
      ApplySortPrivate(null, SortOrder.Ascending);
    }

    public bool SupportsFilter() {
      return true;
    }

    private static int CompareByIndex(TreeNode first, TreeNode second) {
      return first.Index.CompareTo(second.Index);
    }

    /// <summary>
    /// The result is multiplied by the integer value of mySortOrder. Ties from the descriptor's
    /// comparison fall back to Index, so equal items keep their model order. For example, a result
    /// of 0 for a (Index 1) and b (Index 3) gives -1 times the direction.
    /// </summary>
    internal IComparer<TreeNode> GetChildrenSort(TreeNode parent) {
      var sortDirection = (int)mySortOrder;
      if (mySortDescriptor == null) {
        return CreateComparer<TreeNode>((a, b) => CompareByIndex(a, b) * sortDirection);
      }
      var modelComparer = mySortDescriptor.GetComparision(parent.SourceObject);
      Comparison<TreeNode> nodeComparer = (a, b) => {
        var result = modelComparer(a.SourceObject, b.SourceObject);
        if (result == 0) result = CompareByIndex(a, b);
        return result * sortDirection;
      };
      return CreateComparer(nodeComparer);
    }

    /// <summary>
    /// With a filter set, a node has visible children only if at least one descendant is visible.
    /// Without a filter, the model's HasChildren decides.
    /// </summary>
    internal bool HasVisibleChildren(TreeNode treeNode) {
      if (IsFilterApplied) {
        return EnsureVisibiltyCalculated(treeNode.SourceObject).VisibleDescendants > 0;
      }
      return CanHaveChildren(treeNode);
    }

    internal bool CanHaveChildren(TreeNode treeNode) {
      return myModel.HasChildren(treeNode.SourceObject);
    }

    internal IList GetSourceList(TreeNode treeNode) {
      return myModel.GetChildren(treeNode.SourceObject);
    }

    public void ApplyFilter(IFilterDescriptor filterDescriptor) {
      if (filterDescriptor == null) throw new ArgumentException("filterDescriptor==null");
      ApplyFilterPrivate(filterDescriptor);
    }

    /// <summary>
    /// A new visibility cache is created on every call, including RemoveFilter. The selection is
    /// filtered even inside a transaction. With a null filter, IsModelVisible returns true, so the
    /// whole selection is kept.
    /// </summary>
    private void ApplyFilterPrivate(IFilterDescriptor filterDescriptor) {
      myFilterDescriptor = filterDescriptor;
      FilterTimeStamp++;
      myModelVisibility = new Dictionary<object, VisibilityState>(myModel.GetCustomEqualityComparerOrDefault());
      // Inside an open transaction only the descriptor, timestamp and cache change; EndTransaction
      // recalculates visibility from the stored descriptor.
      if (!myCookieHelper.IsTaken) {
        if (myFilterDescriptor != null)
          CalculateVisibility(myModel.Root);
        myRoot.BuildVisibleSubtree();
        myRoot.SortExpandedSubtree();
        InvokeItemsInvalidated();
      }
      mySelectionManager.ApplyFilter(node => IsModelVisible(node.SourceObject));
    }

    private bool IsFilterApplied {
      get { return myFilterDescriptor != null; }
    }

    public void RemoveFilter() {
      ApplyFilterPrivate(null);
    }

    private static IComparer<T> CreateComparer<T>(Comparison<T> comparer) {
      return new DelegateComparer<T>(comparer);
    }

    internal void RemoveFromSelected(TreeNode treeNode) {
      mySelectionManager.RemoveNode(treeNode);
    }

    internal bool IsModelVisible(object sourceObject) {
      if (IsFilterApplied) {
        var visibilityState = EnsureVisibiltyCalculated(sourceObject);
        return visibilityState.IsVisible;
      }
      return true;
    }

    /// <summary>
    /// The non-generic Compare casts both arguments to T and throws InvalidCastException for other
    /// types.
    /// </summary>
    class DelegateComparer<T> : IComparer<T>, IComparer {
      private readonly Comparison<T> myComparer;

      public DelegateComparer(Comparison<T> comparer) {
        myComparer = comparer;
      }

      public int Compare(T x, T y) {
        return myComparer(x, y);
      }

      public int Compare(object x, object y) {
        return Compare((T) x, (T) y);
      }
    }
  }
}
