/*
 * Serves as the base for a tree of nodes built by the subclass's PerformUpdate through Insert and
 * Remove. It keeps the root list, a map from each data value to every node carrying it, and a set
 * of parents whose child lists changed since they were last sorted. Updates can be batched: while
 * BeginUpdate calls are open, requests only mark the model dirty, and the outermost EndUpdate runs
 * the pending update. Sorting by the comparer is lazy and happens when Roots or a node's Children
 * is read.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.TreeModels
{
  public abstract class TreeModel
  {
    /// <summary>
    /// One data value can map to several nodes, for example when the same value appears under
    /// different parents.
    /// </summary>
    private readonly OneToListMap<object, TreeModelNode> myNodeMap;
    private IComparer<TreeModelNode> myComparer;
    private bool myDirty;
    private bool myChangedRoots;
    private int myUpdateCount;

    protected TreeModel()
    {
      EqualityComparer = EqualityComparer<object>.Default;
      myNodeMap = new OneToListMap<object, TreeModelNode>();
    }

    protected TreeModel([NotNull] IEqualityComparer<object> equalityComparer)
    {
      EqualityComparer = equalityComparer;
      myNodeMap = new OneToListMap<object, TreeModelNode>(EqualityComparer);
    }

    public IList<TreeModelNode> Roots
    {
      get
      {
        // Sorts the shared root list in place, so RootsUnsorted also returns sorted order after
        // this runs.
        if (myChangedRoots)
        {
          if (myComparer != null)
            myRoots.Sort(myComparer);
          myChangedRoots = false;
        }
        return myRoots;
      }
    }

    public IList<TreeModelNode> RootsUnsorted
    {
      get { return myRoots; }
    }

    public bool InUpdate
    {
      get { return myUpdateCount > 0; }
    }

    public IComparer<TreeModelNode> Comparer
    {
      get { return myComparer; }
      set
      {
        // Setting the same comparer instance does nothing; any other value triggers an update,
        // deferred while a batch is open.
        if (ReferenceEquals(myComparer, value))
          return;
        myComparer = value;
        NeedUpdate();
      }
    }

    public void Update()
    {
      NeedUpdate();
    }

    protected abstract void PerformUpdate();

    public TreeModelUpdateCookie UpdateCookie()
    {
      return new TreeModelUpdateCookie(this);
    }

    public struct TreeModelUpdateCookie : IDisposable
    {
      private readonly TreeModel myModel;
      private readonly int myStartCount;

      public TreeModelUpdateCookie(TreeModel model)
      {
        myModel = model;
        myStartCount = myModel.myUpdateCount;
        myModel.BeginUpdate();
      }

      public void Dispose()
      {
        myModel.EndUpdate();
      }
    }

    public virtual void BeginUpdate()
    {
      myUpdateCount++;
    }

    public virtual void EndUpdate()
    {
      // The outermost EndUpdate runs the pending update before decrementing, so InUpdate stays
      // true while it runs; NeedUpdate calls made during it only set the dirty flag, which
      // DoUpdate then clears.
      if (myUpdateCount == 1 && myDirty)
        DoUpdate();

      myUpdateCount--;
    }

    protected void NeedUpdate()
    {
      if (!InUpdate)
        DoUpdate();
      else
        myDirty = true;
    }

    private void DoUpdate()
    {
      OnUpdating();

      try
      {
        PerformUpdate();
        // If PerformUpdate throws, the exception is logged, the model stays dirty and Updated is
        // still raised.
        myDirty = false;
      }
      catch (Exception ex)
      {
        Logger.LogException("Exception in Model.Update", ex);
      }

      OnUpdated();
    }

    public event EventHandler Updating;
    
    public event EventHandler Updated;

    protected virtual void OnUpdating()
    {
      var handler = Updating;
      if (handler != null)
        handler(this, EventArgs.Empty);
    }

    protected virtual void OnUpdated()
    {
      var handler = Updated;
      if (handler != null)
        handler(this, EventArgs.Empty);
    }

    protected internal abstract TreeModelNode CreateNode(TreeModelNode parent, object value);

    [NotNull]
    public IEqualityComparer<object> EqualityComparer { get; private set; }

    protected TreeModelNode Insert([CanBeNull] TreeModelNode parent, [NotNull] object dataValue)
    {
      if (dataValue == null)
        throw new ArgumentNullException("dataValue");
      TreeModelNode newNode = CreateNode(parent, dataValue);
      myNodeMap.AddValue(dataValue, newNode);
      if (parent == null)
      {
        myChangedRoots = true;
        myRoots.Add(newNode);
      } else
      {
        // For a demand node this read can build its existing children first; the parent is flagged
        // so its sorted Children is refreshed.
        parent.ChildrenUnsorted.Add(newNode);
        myChangedNodeContents.Add(parent);
      }
      return newNode;
    }

    protected void Remove(TreeModelNode modelNode)
    {
      if (modelNode == null)
        throw new ArgumentNullException("modelNode");
      // Only nodes created by this model are accepted.
      if (!ReferenceEquals(modelNode.Model, this))
        throw new ArgumentException("Node does not belong to model", "modelNode");
      if (modelNode.Parent == null)
      {
        myRoots.Remove(modelNode);
        myChangedRoots = true;
      } else
      {
        myChangedNodeContents.Add(modelNode.Parent);
        modelNode.Parent.ChildrenUnsorted.Remove(modelNode);
      }
      myNodeMap.RemoveValue(modelNode.DataValue, modelNode);
    }

    protected void Remove(object dataValue)
    {
      if (dataValue == null)
        throw new ArgumentNullException("dataValue");
        
      // Copied first because each Remove takes nodes out of the mapped list being walked.
      var nodes = new List<TreeModelNode>(myNodeMap[dataValue]);
      foreach (var node in nodes)
        Remove(node);
    }

    public virtual TreeModelNode GetNodeContainer(TreeModelNode node)
    {
      return node.Parent;
    }

    public virtual IList<TreeModelNode> GetNodes([NotNull] object dataValue)
    {
      if (dataValue == null)
        throw new ArgumentNullException("dataValue");
      return myNodeMap[dataValue];
    }

    protected virtual void Clear()
    {
      myNodeMap.Clear();
      myRoots.Clear();
      // The roots are flagged so the next Roots read sorts again; the dirty flag is left as it is.
      myChangedRoots = true;
      myChangedNodeContents.Clear();
    }

    internal void SortRoots(IComparer<TreeModelNode> comparer)
    {
      // Sorts in place without clearing the changed-roots flag, so a later Roots read sorts again
      // with the model's comparer.
      myRoots.Sort(comparer);
    }

    private readonly List<TreeModelNode> myRoots = new List<TreeModelNode>(1);
    private readonly JetHashSet<TreeModelNode> myChangedNodeContents = new JetHashSet<TreeModelNode>();


    public virtual IEnumerable<TreeModelNode> GetDescendants()
    {
      // Walks depth-first in pre-order: each root is yielded before its descendants, and
      // HasChildren guards each descent.
      foreach (var child in RootsUnsorted)
      {
        yield return child;
        if (child.HasChildren)
          foreach (var descendant in child.GetDescendants())
            yield return descendant;
      }
    }

    public bool NeedUpdateChildren(TreeModelNode node)
    {
      return myChangedNodeContents.Contains(node);
    }

    /// <summary>
    /// Called by a node's Children getter; sorts the node's list in place when a comparer is set
    /// and clears the node's changed flag in both branches.
    /// </summary>
    public void UpdateChildren(TreeModelNode node, List<TreeModelNode> children)
    {
      if (myComparer != null)
      {
        children.Sort(myComparer);
        myChangedNodeContents.Remove(node);
      } else
      {
        myChangedNodeContents.Remove(node);
      }
    }
  }
}
