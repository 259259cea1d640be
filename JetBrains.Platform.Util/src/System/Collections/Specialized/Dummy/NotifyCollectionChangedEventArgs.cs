/*
 * Carries the details of a collection change: the action, the added and removed items as read-only
 * lists, and the index where each group starts. Each constructor accepts only certain actions and
 * throws for the rest, so the argument shape fixes the action family. Reset takes no items, Add
 * and Remove fill one side, and Replace fills both. Move puts the same items on both sides with
 * separate indexes. Every field is set once in a constructor and read through a matching getter.
 */
namespace System.Collections.Specialized.Dummy
{
  using JetBrains.Annotations;
  using JetBrains.Util;

  /// <summary>
  /// A side that a constructor does not fill keeps null items and a -1 index, and the getters
  /// report these unchanged.
  /// </summary>
  public class NotifyCollectionChangedEventArgs: EventArgs
  {
    private readonly NotifyCollectionChangedAction myAction;
    [CanBeNull]
    private readonly IList myNewItems;
    private readonly int myNewStartingIndex;
    [CanBeNull]
    private readonly IList myOldItems;
    private readonly int myOldStartingIndex;

    public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action)
    {
      // Both indexes start at -1 in every constructor, so the side left unfilled reads -1 rather
      // than the int default 0.
      myNewStartingIndex = -1;
      myOldStartingIndex = -1;
      if (action != NotifyCollectionChangedAction.Reset)
        throw new ArgumentOutOfRangeException(@"action", action, @"Reset expected.");
      myAction = action;
      myNewItems = null;
      myNewStartingIndex = -1;
    }

    /// <summary>
    /// Single item without position: Add puts it in NewItems and Remove puts it in OldItems, both
    /// with index -1, and Reset requires a null item. A bad action throws ArgumentException here,
    /// where the list overloads throw ArgumentOutOfRangeException.
    /// </summary>
    public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, [CanBeNull] object changedItem)
    {
      myNewStartingIndex = -1;
      myOldStartingIndex = -1;
      if ((action != NotifyCollectionChangedAction.Add) && (action != NotifyCollectionChangedAction.Remove) && (action != NotifyCollectionChangedAction.Reset))
        throw new ArgumentException(@"Add, Remove or Reset expected.", @"action");
      if (action == NotifyCollectionChangedAction.Reset)
      {
        if (changedItem != null)
          throw new ArgumentException(@"Reset item must be Null.", @"changedItem");
        myAction = action;
        myNewItems = null;
        myNewStartingIndex = -1;
      } else
      {
        // A null changedItem still yields a one-element list holding null, so Add with null
        // reports NewItems.Count of 1.
        var list = new object[] {changedItem};
        if (action == NotifyCollectionChangedAction.Add)
        {
          myAction = action;
          // ArrayList.ReadOnly wraps the one-element array, and the wrapper rejects any attempt by
          // consumers to change it.
          myNewItems = ArrayList.ReadOnly(list);
          myNewStartingIndex = -1;
        } else if (action == NotifyCollectionChangedAction.Remove)
        {
          myAction = action;
          myOldItems = ArrayList.ReadOnly(list);
          myOldStartingIndex = -1;
        } else
          Logger.Fail(@"Unsupported action: {0}", action);
      }
    }

    /// <summary>
    /// Works like the previous overload but records index on the filled side. For example, Add with
    /// index 3 gives NewStartingIndex 3 and OldStartingIndex -1. Reset requires a null item and an
    /// index of exactly -1.
    /// </summary>
    public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, [CanBeNull] object changedItem, int index)
    {
      myNewStartingIndex = -1;
      myOldStartingIndex = -1;
      if ((action != NotifyCollectionChangedAction.Add) && (action != NotifyCollectionChangedAction.Remove) && (action != NotifyCollectionChangedAction.Reset))
        throw new ArgumentException(@"Add, Remove or Reset expected.", @"action");
      if (action == NotifyCollectionChangedAction.Reset)
      {
        if (changedItem != null)
          throw new ArgumentException(@"Reset item must be Null.", @"changedItem");
        if (index != -1)
          throw new ArgumentException(@"Reset index must be -1.", @"index");
        myAction = action;
        myNewItems = null;
        myNewStartingIndex = -1;
      } else
      {
        var list = new object[] {changedItem};
        if (action == NotifyCollectionChangedAction.Add)
        {
          myAction = action;
          myNewItems = ArrayList.ReadOnly(list);
          myNewStartingIndex = index;
        } else if (action == NotifyCollectionChangedAction.Remove)
        {
          myAction = action;
          myOldItems = ArrayList.ReadOnly(list);
          myOldStartingIndex = index;
        } else
          Logger.Fail(@"Unsupported action: {0}", action);
      }
    }

    /// <summary>
    /// List without position: Reset needs a null list, while Add and Remove need a non-null one.
    /// That list is wrapped, not copied, so later edits to the caller's list show through the
    /// wrapper.
    /// </summary>
    public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, [CanBeNull] IList changedItems)
    {
      myNewStartingIndex = -1;
      myOldStartingIndex = -1;
      if ((action != NotifyCollectionChangedAction.Add) && (action != NotifyCollectionChangedAction.Remove) && (action != NotifyCollectionChangedAction.Reset))
        throw new ArgumentOutOfRangeException(@"action", action, @"Add, Remove or Reset expected.");
      if (action == NotifyCollectionChangedAction.Reset)
      {
        if (changedItems != null)
          throw new ArgumentOutOfRangeException(@"changedItems", changedItems, @"Items list must be Null for a Reset.");
        myAction = action;
        myNewItems = null;
        myNewStartingIndex = -1;
      } else
      {
        // For Add or Remove a null list throws ArgumentNullException, while Reset demands null,
        // the opposite rule.
        if (changedItems == null)
          throw new ArgumentNullException(@"changedItems");
        if (action == NotifyCollectionChangedAction.Add)
        {
          myAction = action;
          myNewItems = ArrayList.ReadOnly(changedItems);
          myNewStartingIndex = -1;
        } else if (action == NotifyCollectionChangedAction.Remove)
        {
          myAction = action;
          myOldItems = ArrayList.ReadOnly(changedItems);
          myOldStartingIndex = -1;
        } else
          Logger.Fail(@"Unsupported action: {0}", action);
      }
    }

    /// <summary>
    /// Replace with lists: both must be non-null, NewItems and OldItems wrap them respectively, and
    /// both indexes stay -1.
    /// </summary>
    public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, [NotNull] IList newItems, [NotNull] IList oldItems)
    {
      myNewStartingIndex = -1;
      myOldStartingIndex = -1;
      if (action != NotifyCollectionChangedAction.Replace)
        throw new ArgumentOutOfRangeException(@"action", action, @"Replace expected.");
      if (newItems == null)
        throw new ArgumentNullException(@"newItems");
      if (oldItems == null)
        throw new ArgumentNullException(@"oldItems");
      myAction = action;
      myNewItems = ArrayList.ReadOnly(newItems);
      myNewStartingIndex = -1;
      myOldItems = ArrayList.ReadOnly(oldItems);
      myOldStartingIndex = -1;
    }

    /// <summary>
    /// List with a starting index for Add or Remove, recorded on the filled side; Reset requires a
    /// null list and an index of -1.
    /// </summary>
    public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, [CanBeNull] IList changedItems, int startingIndex)
    {
      myNewStartingIndex = -1;
      myOldStartingIndex = -1;
      if ((action != NotifyCollectionChangedAction.Add) && (action != NotifyCollectionChangedAction.Remove) && (action != NotifyCollectionChangedAction.Reset))
        throw new ArgumentOutOfRangeException(@"action", action, @"Add, Remove or Reset expected.");
      if (action == NotifyCollectionChangedAction.Reset)
      {
        if (changedItems != null)
          throw new ArgumentOutOfRangeException(@"changedItems", changedItems, @"Items list must be Null for a Reset.");
        if (startingIndex != -1)
          throw new ArgumentOutOfRangeException(@"startingIndex", startingIndex, @"Index must be -1 for a Reset.");
        myAction = action;
        myNewItems = null;
        myNewStartingIndex = -1;
      } else
      {
        if (changedItems == null)
          throw new ArgumentNullException(@"changedItems");
        // -1 passes this check and leaves the position unset; only values below -1, such as -2,
        // throw.
        if (startingIndex < -1)
          throw new ArgumentOutOfRangeException(@"startingIndex", startingIndex, @"The index must be nonnegative.");
        if (action == NotifyCollectionChangedAction.Add)
        {
          myAction = action;
          myNewItems = ArrayList.ReadOnly(changedItems);
          myNewStartingIndex = startingIndex;
        } else if (action == NotifyCollectionChangedAction.Remove)
        {
          myAction = action;
          myOldItems = ArrayList.ReadOnly(changedItems);
          myOldStartingIndex = startingIndex;
        } else
          Logger.Fail(@"Unsupported action: {0}", action);
      }
    }

    /// <summary>
    /// Replace of one item with another and no index: each item, null allowed, gets its own
    /// one-element list.
    /// </summary>
    public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, [CanBeNull] object newItem, [CanBeNull] object oldItem)
    {
      myNewStartingIndex = -1;
      myOldStartingIndex = -1;
      if (action != NotifyCollectionChangedAction.Replace)
        throw new ArgumentOutOfRangeException(@"action", action, @"Replace expected.");
      var list = new object[] {newItem};
      myAction = action;
      myNewItems = ArrayList.ReadOnly(list);
      myNewStartingIndex = -1;
      var list2 = new object[] {oldItem};
      myOldItems = ArrayList.ReadOnly(list2);
      myOldStartingIndex = -1;
    }

    /// <summary>
    /// Replace with lists at one position: the same startingIndex goes to both sides and is not
    /// range-checked.
    /// </summary>
    public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, [NotNull] IList newItems, [NotNull] IList oldItems, int startingIndex)
    {
      myNewStartingIndex = -1;
      myOldStartingIndex = -1;
      if (action != NotifyCollectionChangedAction.Replace)
        throw new ArgumentOutOfRangeException(@"action", action, @"Replace expected.");
      if (newItems == null)
        throw new ArgumentNullException(@"newItems");
      if (oldItems == null)
        throw new ArgumentNullException(@"oldItems");
      myAction = action;
      myNewItems = ArrayList.ReadOnly(newItems);
      myNewStartingIndex = startingIndex;
      myOldItems = ArrayList.ReadOnly(oldItems);
      myOldStartingIndex = startingIndex;
    }

    /// <summary>
    /// Move of a list: index must be zero or more, while oldIndex is stored unchecked. Both item
    /// properties wrap the same changedItems, or both are null when it is null.
    /// </summary>
    public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, [CanBeNull] IList changedItems, int index, int oldIndex)
    {
      myNewStartingIndex = -1;
      myOldStartingIndex = -1;
      if (action != NotifyCollectionChangedAction.Move)
        throw new ArgumentOutOfRangeException(@"action", action, @"Move expected.");
      if (index < 0)
        throw new ArgumentOutOfRangeException(@"index", index, @"The index must be nonnegative.");
      myAction = action;
      myNewItems = changedItems == null ? null : ArrayList.ReadOnly(changedItems);
      myNewStartingIndex = index;
      myOldItems = changedItems == null ? null : ArrayList.ReadOnly(changedItems);
      myOldStartingIndex = oldIndex;
    }

    /// <summary>
    /// Move of one item: both sides wrap the same one-element array, so NewItems[0] and OldItems[0]
    /// are the same object. For example, moving from 5 to 2 gives NewStartingIndex 2 and
    /// OldStartingIndex 5.
    /// </summary>
    public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, [CanBeNull] object changedItem, int index, int oldIndex)
    {
      myNewStartingIndex = -1;
      myOldStartingIndex = -1;
      if (action != NotifyCollectionChangedAction.Move)
        throw new ArgumentOutOfRangeException(@"action", action, @"Move expected.");
      if (index < 0)
        throw new ArgumentOutOfRangeException(@"index", index, @"The index must be nonnegative.");
      var list = new[] {changedItem};
      myAction = action;
      myNewItems = ArrayList.ReadOnly(list);
      myNewStartingIndex = index;
      myOldItems = ArrayList.ReadOnly(list);
      myOldStartingIndex = oldIndex;
    }

    /// <summary>
    /// Replace of one item at a position: each side gets its own single-item list, and both share
    /// index unchecked.
    /// </summary>
    public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, [CanBeNull] object newItem, [CanBeNull] object oldItem, int index)
    {
      myNewStartingIndex = -1;
      myOldStartingIndex = -1;
      if (action != NotifyCollectionChangedAction.Replace)
        throw new ArgumentOutOfRangeException(@"action", action, @"Replace expected.");
      var list = new object[] {newItem};
      myAction = action;
      myNewItems = ArrayList.ReadOnly(list);
      myNewStartingIndex = index;
      var list2 = new object[] {oldItem};
      myOldItems = ArrayList.ReadOnly(list2);
      myOldStartingIndex = index;
    }

    public NotifyCollectionChangedAction Action
    {
      get { return myAction; }
    }

    /// <summary>
    /// Null for Reset and Remove, and for a Move built from a null list.
    /// </summary>
    [CanBeNull]
    public IList NewItems
    {
      get { return myNewItems; }
    }

    public int NewStartingIndex
    {
      get { return myNewStartingIndex; }
    }

    /// <summary>
    /// Null for Reset and Add, and for a Move built from a null list.
    /// </summary>
    [CanBeNull]
    public IList OldItems
    {
      get { return myOldItems; }
    }

    public int OldStartingIndex
    {
      get { return myOldStartingIndex; }
    }
  }
}
