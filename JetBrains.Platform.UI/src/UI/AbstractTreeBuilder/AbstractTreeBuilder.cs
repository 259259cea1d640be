/*
 * Keeps a tree control in step with an item tree structure and builds children lazily. Each node
 * is tied to its item through a saved form from SaveItem, which ItemByNode restores. A node that
 * may have children but has not been expanded holds one placeholder child and sits in
 * myNodesWithDummyChild. Expanding a node replaces the placeholder with real children through
 * UpdateChildren, and collapsing drops them and puts the placeholder back. Updates match existing
 * child nodes to fresh items by the structure's equivalence, reuse the matches, add or dispose the
 * rest and then sort. Changes run inside nested transactions, may be queued through IThreading,
 * and can run under a shell read lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.UI.AbstractTreeBuilder
{
  public class AbstractTreeBuilder
  {
    private readonly IAbstractTreeControl myTreeControl;
    private readonly IAbstractTreeStructure myTreeStructure;
    private readonly ITreeStructurePresenter myPresenter;
    /// <summary>
    /// Both may be null: without locks no read lock is taken, and without an invocator work runs
    /// immediately on the calling thread.
    /// </summary>
    [CanBeNull] private readonly IShellLocks myLocks;
    [CanBeNull] private readonly IThreading myInvocator;
    private IComparer<IAbstractTreeNode> myNodeComparer;

    /// <summary>
    /// Holds the saved form of each mapped node's item; placeholder children have no entry.
    /// </summary>
    private readonly Dictionary<IAbstractTreeNode, object> myNodeToSavedItemMap = new Dictionary<IAbstractTreeNode, object>();
    private readonly JetHashSet<IAbstractTreeNode> myNodesWithDummyChild = new JetHashSet<IAbstractTreeNode>();
    /// <summary>
    /// Nesting depth of StartTransaction calls; the control sees only the outermost start and end.
    /// </summary>
    private int myTransactionLevel;

    public AbstractTreeBuilder(IAbstractTreeControl treeControl, IAbstractTreeStructure treeStructure, ITreeStructurePresenter presenter, bool buildTree,
      [CanBeNull] IShellLocks locks, [CanBeNull] IThreading invocator)
    {
      myTreeControl = treeControl;
      myTreeStructure = treeStructure;
      myPresenter = presenter;
      myLocks = locks;
      myInvocator = invocator;
      myTreeControl.ExpandedChanged += OnExpandedChanged;

      if (buildTree)
      {
        var fBuild = new Action(() =>
          {
            StartTransaction();
            try
            {
              InitializeNewNode(myTreeControl.Root, myTreeStructure.Root);
            }
            finally
            {
              EndTransaction();
            }
          });

        // When locks are present the build runs under a read lock; either way it may be queued
        // rather than run now.
        var function = myLocks == null ? fBuild : (Action) (() => myLocks.ExecuteWithReadLock(fBuild));
        ExecuteOrQueue("Build ATB Tree", function);
      }
    }

    public void CheckConsistency()
    {
      var allNodes = new List<IAbstractTreeNode>();
      AddNodes(allNodes, myTreeControl.Root);

      var map = new Dictionary<IAbstractTreeNode, object>(myNodeToSavedItemMap);
      var set = new JetHashSet<IAbstractTreeNode>(myNodesWithDummyChild);
      foreach (var node in allNodes)
      {
        map.Remove(node);
        set.Remove(node);
      }
    }

    /// <summary>
    /// A node that holds a placeholder adds only itself; Single throws unless that node has exactly
    /// one child.
    /// </summary>
    private void AddNodes(IList<IAbstractTreeNode> list, IAbstractTreeNode parentNode)
    {
      list.Add(parentNode);

      var children = parentNode.Children;
      if (myNodesWithDummyChild.Contains(parentNode))
      {
        children.Single();
      }
      else
      {
        foreach (var child in children)
        {
          AddNodes(list, child);
        }
      }
    }

    public void UpdateAll()
    {
      UpdateSubtree(myTreeControl.Root, myTreeStructure.Root);
    }

    /// <summary>
    /// Refreshes the node itself first, then reconciles its children recursively, all inside one
    /// transaction.
    /// </summary>
    public void UpdateSubtree(IAbstractTreeNode rootNode, object rootItem)
    {
      StartTransaction();
      try
      {
        UpdateNode(rootNode, rootItem);
        UpdateChildren(rootNode);
      }
      finally
      {
        EndTransaction();
      }
    }

    public void UpdateNode(IAbstractTreeNode rootNode, object rootItem)
    {
      StartTransaction();
      try
      {
        // Stores the saved form before the presenter redraws the node with the live item.
        myNodeToSavedItemMap[rootNode] = myTreeStructure.SaveItem(rootItem);
        myPresenter.UpdateNode(rootNode, rootItem);
      }
      finally
      {
        EndTransaction();
      }
    }

    /// <summary>
    /// Sorts children depth first, and each level records its current order so that nodes the
    /// comparer ties keep their relative position. Returns before opening a transaction when there
    /// are no children.
    /// </summary>
    public void SortSubtree(IAbstractTreeNode rootNode)
    {
      var children = rootNode.Children.ToList();
      if (children.IsEmpty())
      {
        return;
      }

      StartTransaction();
      try
      {
        var nodeToIndexMap = new Dictionary<IAbstractTreeNode, int>();
        var index          = 0;
        foreach (var child in children)
        {
          nodeToIndexMap[child] = index++;
          SortSubtree(child);
        }

        rootNode.SortChildren(new NodesComparer(myNodeComparer, nodeToIndexMap));
      }
      finally
      {
        EndTransaction();
      }
    }

    public IComparer<IAbstractTreeNode> NodeComparer
    {
      get { return myNodeComparer; }
      set { myNodeComparer = value; }
    }

    private void OnExpandedChanged(IAbstractTreeControl treeControl, IAbstractTreeNode node)
    {
      // The handler body may be queued, so it reads node.Expanded at the time it runs, not when
      // the event fired.
      ExecuteOrQueue("AbstractTreeBuilder.OnExpandedChanged", () =>
        {
          if (node.Expanded)
          {
            // Dropping the placeholder mark first makes UpdateChildren reconcile instead of
            // returning early; the placeholder child, which has no saved item, is then removed as
            // obsolete.
            if (myNodesWithDummyChild.Contains(node))
            {
              myNodesWithDummyChild.Remove(node);
            }

            StartTransaction();
            try
            {
              using (myLocks != null? myLocks.UsingReadLock() : Disposable.Empty)
              {
                UpdateChildren(node);
              }

              if (myTreeStructure.AutoExpandSingleChild && node.Children.Count() == 1)
              {
                var child = node.Children.Single();
                child.Expanded = true;
              }
            }
            finally
            {
              EndTransaction();
            }
          }
          else if (!myNodesWithDummyChild.Contains(node))
          {
            // Collapsing a node that holds real children disposes them and puts the placeholder
            // back, so they are rebuilt on the next expansion.
            StartTransaction();
            try
            {
              RemoveAllChildren(node, true);

              node.AddDummyChild();
              myNodesWithDummyChild.Add(node);
            }
            finally
            {
              EndTransaction();
            }
          }
        });
    }

    /// <summary>
    /// Disposes and forgets every descendant depth first; only the direct children of the first
    /// call are detached, and deeper ones leave with their removed parent.
    /// </summary>
    private void RemoveAllChildren(IAbstractTreeNode parentNode, bool physicallyRemove)
    {
      var children = new List<IAbstractTreeNode>(parentNode.Children);
      foreach (var child in children)
      {
        RemoveAllChildren(child, false);
        myPresenter.DisposeNode(child, ItemByNode(child));
        myNodesWithDummyChild.Remove(child);
        myNodeToSavedItemMap.Remove(child);
        if (physicallyRemove)
        {
          parentNode.RemoveChild(child);
        }
      }
    }

    /// <summary>
    /// Handles three cases: a node still holding its placeholder, a node with no children, and a
    /// node whose children must be reconciled with the structure.
    /// </summary>
    private void UpdateChildren(IAbstractTreeNode parentNode)
    {
      var parentItem      = ItemByNode(parentNode);
      var canHaveChildren = myTreeStructure.CanHaveChildren(parentItem);
      // A lazy node stays lazy; its placeholder is removed only when the item can no longer have
      // children.
      if (myNodesWithDummyChild.Contains(parentNode))
      {
        if (!canHaveChildren)
        {
          RemoveAllChildren(parentNode, true);
          myNodesWithDummyChild.Remove(parentNode);
        }

        return;
      }

      if (!parentNode.Children.Any())
      {
        if (!canHaveChildren)
        {
          return;
        }

        // A node that has gained the ability to have children gets a placeholder and is collapsed;
        // if the structure wants it expanded, that expansion is queued.
        parentNode.AddDummyChild();
        myNodesWithDummyChild.Add(parentNode);
        parentNode.Expanded = false;
        if (myTreeStructure.IsInitiallyExpanded(parentItem))
        {
          ExecuteOrQueue("AbstractTreeBuilder.UpdateChildren", () => parentNode.Expanded = true);
        }

        return;
      }

      // Existing children are keyed by item using the structure's equivalence. Children with no
      // item, such as a placeholder, or whose item duplicates an earlier one, go straight to the
      // removal list.
      var alreadyMapped = new List<IAbstractTreeNode>();
      var itemToNodeMap = new Dictionary<object, IAbstractTreeNode>(new ItemComparer(myTreeStructure));
      foreach (var child in parentNode.Children)
      {
        var childItem = ItemByNode(child);
        if (childItem == null || itemToNodeMap.TryGetValue(childItem) != null)
        {
          alreadyMapped.Add(child);
        }
        else
        {
          itemToNodeMap[childItem] = child;
        }
      }

      {
        var map = new Dictionary<IAbstractTreeNode, int>();
        var index = 0;

        // E.g. with old children A, B, C and new items B2, D, where B2 is equivalent to B: B is
        // reused, updated and recursed into, D gets a new node, and A and C are removed. The order
        // map becomes B at 0 and D at 1.
        foreach (var child in myTreeStructure.GetChildren(parentItem))
        {
          var node = itemToNodeMap.TryGetValue(child);
          if (node != null)
          {
            itemToNodeMap.Remove(child);
            myNodeToSavedItemMap[node] = myTreeStructure.SaveItem(child);
            myPresenter.UpdateNode(node, child);

            UpdateChildren(node);
          }
          else
          {
            node = parentNode.AddChild();
            InitializeNewNode(node, child);
          }
          map[node] = index;
          index++;
        }

        alreadyMapped.AddRange(itemToNodeMap.Values);
        foreach (var obsolete in alreadyMapped)
        {
          RemoveAllChildren(obsolete, true);
          myPresenter.DisposeNode(obsolete, ItemByNode(obsolete));
          myNodesWithDummyChild.Remove(obsolete);
          myNodeToSavedItemMap.Remove(obsolete);
          parentNode.RemoveChild(obsolete);
        }

        // Sorting uses the node comparer first and falls back to the structure's order to break
        // ties.
        parentNode.SortChildren(new NodesComparer(myNodeComparer, map));
      }
    }

    /// <summary>
    /// Presents the node and records its saved item. When the item can have children, it gives the
    /// node a placeholder and expands it if the structure asks.
    /// </summary>
    private void InitializeNewNode(IAbstractTreeNode node, object item)
    {
      myPresenter.UpdateNode(node, item);
      myNodeToSavedItemMap[node] = myTreeStructure.SaveItem(item);

      if (myTreeStructure.CanHaveChildren(item))
      {
        StartTransaction();
        try
        {
          node.AddDummyChild();
          myNodesWithDummyChild.Add(node);

          if (myTreeStructure.IsInitiallyExpanded(item))
          {
            node.Expanded = true;
          }
        }
        finally
        {
          EndTransaction();
        }
      }
    }

    private void StartTransaction()
    {
      // E.g. UpdateSubtree calling UpdateNode moves the level through 0, 1, 2, 1, 0, so the
      // control gets a single start and a single end.
      if (++myTransactionLevel == 1)
      {
        myTreeControl.StartTransaction();
      }
    }

    private void EndTransaction()
    {
      if (--myTransactionLevel == 0)
      {
        myTreeControl.EndTransaction();
      }
    }

    public void SortAll()
    {
      SortSubtree(myTreeControl.Root);
    }

    private void ExecuteOrQueue(string actionName, Action action)
    {
      if (myInvocator != null)
      {
        myInvocator.ExecuteOrQueue(actionName, action);
      }
      else
      {
        action();
      }
    }

    /// <summary>
    /// Returns null for nodes with no saved item; otherwise returns the item rebuilt by
    /// RestoreItem.
    /// </summary>
    public object ItemByNode(IAbstractTreeNode node)
    {
      object item;
      return myNodeToSavedItemMap.TryGetValue(node, out item)
               ? myTreeStructure.RestoreItem(item)
               : null;
    }

    public void BuildNodeByPath(IEnumerable<object> itemsPath, Action<IAbstractTreeNode> onFinished)
    {
      // The first path element is skipped here without being matched against any node.
      var enumerator = itemsPath.GetEnumerator();
      enumerator.MoveNext();
      BuildNodeByPath(myTreeControl.Root, enumerator, onFinished);
    }

    /// <summary>
    /// Advances one element per level and matches it by comparing saved forms. onFinished gets the
    /// final node, or null when some element matches no child; e.g. the path root, X, Y ends at Y's
    /// node.
    /// </summary>
    private void BuildNodeByPath(IAbstractTreeNode fromNode, IEnumerator<object> itemsPath, Action<IAbstractTreeNode> onFinished)
    {
      if (!itemsPath.MoveNext())
      {
        onFinished(fromNode);
      }
      else
      {
        var action = new Action(() =>
          {
            var itemToLook = itemsPath.Current;
            var serialized = myTreeStructure.SaveItem(itemToLook);
            foreach (var child in fromNode.Children)
            {
              var serializedByNode = myNodeToSavedItemMap[child];
              if (Equals(serializedByNode, serialized))
              {
                BuildNodeByPath(child, itemsPath, onFinished);
                return;
              }
            }
            onFinished(null);
          });

        // A placeholder node is expanded first and the search is queued instead of run at once, so
        // its real children can be built before matching.
        if (myNodesWithDummyChild.Contains(fromNode))
        {
          fromNode.Expanded = true;
          ExecuteOrQueue("AbstractTreeBuilder.BuildNodeByPath", action);
        }
        else
        {
          action();
        }
      }
    }

    private class NodesComparer : IComparer<IAbstractTreeNode>
    {
      private readonly IComparer<IAbstractTreeNode> myUserComparer;
      private readonly Dictionary<IAbstractTreeNode, int> myNodeToIndexMap;

      public NodesComparer(IComparer<IAbstractTreeNode> userComparer, Dictionary<IAbstractTreeNode, int> nodeToIndexMap)
      {
        myUserComparer = userComparer;
        myNodeToIndexMap = nodeToIndexMap;
      }

      /// <summary>
      /// Ties, or a missing user comparer, fall back to the recorded index; e.g. indexes 3 and 1
      /// give 2, which places x after y.
      /// </summary>
      public int Compare(IAbstractTreeNode x, IAbstractTreeNode y)
      {
        if (myUserComparer != null)
        {
          var result = myUserComparer.Compare(x, y);
          if (result != 0)
          {
            return result;
          }
        }

        var xIndex = myNodeToIndexMap[x];
        var yIndex = myNodeToIndexMap[y];
        return xIndex - yIndex;
      }
    }

    /// <summary>
    /// Lets the item-to-node dictionary use the structure's child equivalence and matching hash
    /// instead of reference equality.
    /// </summary>
    private class ItemComparer : IEqualityComparer<object>
    {
      private readonly IAbstractTreeStructure myTreeStructure;

      public ItemComparer(IAbstractTreeStructure treeStructure)
      {
        myTreeStructure = treeStructure;
      }

      bool IEqualityComparer<object>.Equals(object x, object y)
      {
        return myTreeStructure.AreChildrenEquivalent(x, y);
      }

      int IEqualityComparer<object>.GetHashCode(object obj)
      {
        return myTreeStructure.GetChildEquivalenceHashCode(obj);
      }
    }
  }
}
