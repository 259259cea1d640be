/*
 * Adapts a plain list of root items into a tree model. Each item's children are read through a WPF
 * binding, and an optional second binding answers whether an item has children. The list itself
 * serves as Root, so GetChildren(Root) returns it. Tracking subscribes once to each observable
 * children collection and maps it to every item that owns it. A change to that collection is
 * reported to each owner as an insert, remove, replace or reset notification, bracketed by
 * ModelChanging and ModelChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Data;
using JetBrains.Annotations;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.TreeListView.Implementation
{
  public class ItemsSourceTreeModel : TreeModelChangeTrackerBase, ITreeModelProvider
  {
    private readonly IList myRoots;
    private readonly Binding myChildrenBinding;
    private Binding myHasChildrenBinding;
    private IEqualityComparer<object> myEqualityComparer;

    public ItemsSourceTreeModel(IList roots, Binding childrenBinding)
      : this(roots, childrenBinding, null)
    {
    }

    /// <summary>
    /// Maps each observed children collection to the set of items whose children it is. The size of
    /// that set decides when to subscribe and when to unsubscribe.
    /// </summary>
    private readonly OneToSetMap<INotifyCollectionChanged, object> myListToOwnerMap = new OneToSetMap<INotifyCollectionChanged, object>();

    public ItemsSourceTreeModel(IList roots, Binding childrenBinding, [CanBeNull] Binding hasChildrenBinding)
    {
      myRoots = roots;
      myChildrenBinding = childrenBinding;
      myHasChildrenBinding = hasChildrenBinding;
    }

    public virtual object Root
    {
      get { return myRoots; }
    }

    /// <summary>
    /// Root always has children. For other items, the has-children binding wins when it is set, and
    /// only without it are the children fetched and counted.
    /// </summary>
    public virtual bool HasChildren(object model)
    {
      if (model == Root)
        return true;


      if (myHasChildrenBinding != null)
        return DataBinder.Eval<bool>(model, myHasChildrenBinding);

      var children = GetChildren(model);
      return children != null && children.Count > 0;
    }

    /// <summary>
    /// Returns null when there is no children binding or when the bound value isn't an IList.
    /// </summary>
    private IList GetChildrenByPropertyPath(object source)
    {
      if (myChildrenBinding == null) return null;
      var childrenCollection = DataBinder.Eval(source, myChildrenBinding);
      var asList = childrenCollection as IList;
      return asList;
    }

    public virtual IList GetChildren(object parent)
    {
      return parent == Root
        ? myRoots
        : GetChildrenByPropertyPath(parent);
    }

    public ITreeModelChangeTracker GetChangeTracker()
    {
      return this;
    }

    public virtual IEqualityComparer<object> GetCustomComparer()
    {
      return null;
    }

    public ITreeStateRestoreSupportSimple GetStateRestoreSupport()
    {
      return null;
    }

    /// <summary>
    /// Items without children, or whose children collection doesn't raise change events, are not
    /// tracked. The handler is attached only for the first owner, so a collection shared by several
    /// items gets a single subscription.
    /// </summary>
    public override void StartTracking(object item)
    {
      if (!HasChildren(item)) return;
      var observable = GetChildren(item) as INotifyCollectionChanged;
      if (observable == null) return;
      if (myListToOwnerMap[observable].Count == 0)
        observable.CollectionChanged += OnObservableCollectionChanged;

      myListToOwnerMap.Add(observable, item);
    }

    public override void FinishTracking(object item)
    {
      var oservable = GetChildren(item) as INotifyCollectionChanged;
      if (oservable == null)
        return;
      // A count of 1 before removal means this is the last owner, so the handler is detached.
      if (myListToOwnerMap[oservable].Count == 1)
        oservable.CollectionChanged -= OnObservableCollectionChanged;

      myListToOwnerMap.Remove(oservable, item);
    }

    private void OnObservableCollectionChanged(object observable, NotifyCollectionChangedEventArgs args)
    {
      OnModelChanging();
      // The owners are copied to a list before dispatching, so handlers reacting to the
      // notifications can change the map without disturbing this loop.
      var owners = myListToOwnerMap[(INotifyCollectionChanged) observable].ToList();
      foreach (var owner in owners)
      {
        Dispatch(owner, args);
      }

      OnModelChanged();
    }

    /// <summary>
    /// Every action is reported as a single item at its starting index; batch changes of several
    /// items are reported with a count of 1. Move is reported as a remove followed by an insert.
    /// </summary>
    private void Dispatch(object owner, NotifyCollectionChangedEventArgs args)
    {
      switch (args.Action)
      {
        case NotifyCollectionChangedAction.Add:
          OnNotifyInsert(owner, args.NewStartingIndex, 1);
          break;
        case NotifyCollectionChangedAction.Remove:
          OnNotifyRemove(owner, args.OldStartingIndex, 1);
          break;
        case NotifyCollectionChangedAction.Replace:
          OnNotifyReplace(owner, args.NewStartingIndex, 1);
          break;
        case NotifyCollectionChangedAction.Reset:
          OnNotifyReset(owner, ResetType.ResetChildren);
          break;
        case NotifyCollectionChangedAction.Move:
          OnNotifyRemove(owner, args.OldStartingIndex, 1);
          OnNotifyInsert(owner, args.NewStartingIndex, 1);
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }

    /// <summary>
    /// Replaces the has-children binding, and later HasChildren calls use the new one. Passing null
    /// falls back to fetching and counting children.
    /// </summary>
    public void UpdateHasChildrenBinding(Binding hasChildrenBinding)
    {
      myHasChildrenBinding = hasChildrenBinding;
    }
  }
}
