using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace JetBrains.Util.dataStructures
{
  /// <summary>
  /// Struct designed to be efficient under the assumption the list is mostly empty or contains less than <see cref="LocalItemsCount"/> elements. 
  /// </summary>
  /// <typeparam name="TItem">default(TItem) designates non-used slots, so it cannot be stored as an item.</typeparam>
  [StructLayout(LayoutKind.Auto)]
  public struct FrugalLocalList<TItem> : IList<TItem>
  {
    public const int LocalItemsCount = 2;
    // ReSharper disable InconsistentNaming
    private static readonly TItem NULL = default(TItem);
    /// <summary>
    /// Slot 0 is filled before slot 1, and slot 1 before the tail, so a default value in slot 0
    /// means the list is empty.
    /// </summary>
    private TItem myItem0;
    private TItem myItem1;
    /// <summary>
    /// Holds item 2 onwards and stays null until a third item is added; it is also reset to null
    /// whenever slot 0 becomes empty.
    /// </summary>
    private List<TItem> myItemsTail;
    #region Guts - Indexing and locatng
    
    /// <summary>
    /// Assumes the passed in list is small which is its intended purpose.
    /// </summary>
    public void Add(TItem item)
    {
      // Slot occupancy is told apart by comparing with default(TItem), so a default item would
      // look like an empty slot and be lost.
      if (Equals(item, NULL))
        throw new ArgumentNullException("item","To optimize away the Count field, the list uses non-Null values to designate used slots. Meaningful Null values are not allowed.");
      if (Equals(myItem0, NULL))
      {
        myItem0 = item;
        return;
      }
      if (Equals(myItem1, NULL))
      {
        myItem1 = item;
        return;
      }
      if (myItemsTail == null)
        myItemsTail = new List<TItem>();
      myItemsTail.Add(item);
    }

    public void Clear()
    {
      myItem0 = NULL;
      myItem1 = NULL;
      myItemsTail = null;
    }

    [Pure]
    public bool Contains(TItem item)
    {
      if (Equals(myItem0, item)) return true;
      if (Equals(myItem1, item)) return true;
      if (myItemsTail != null)
        if (myItemsTail.Contains(item))
          return true;
      return false;
    }

    public int Count // Important: this is the critical path in PendingList and must perform well 
    {
      [Pure] get
      {
        // Count relies on the packing order: an empty slot 0 means nothing is stored, and an empty
        // slot 1 means exactly one item.
        if (Equals(myItem0, NULL)) return 0;
        // ReSharper disable ConvertIfStatementToConditionalTernaryExpression
        if (Equals(myItem1, NULL)) return 1;
        if (myItemsTail == null) return 2;
        // ReSharper restore ConvertIfStatementToConditionalTernaryExpression
        return myItemsTail.Count + 2;
      }
    }

    [Pure]
    public int IndexOf([NotNull] TItem item)
    {
      if (Equals(item, NULL)) throw new ArgumentNullException("item");
      if (Equals(myItem0, item)) return 0;
      if (Equals(myItem1, item)) return 1;
      // Index 0 and 1 are the inline slots, so a tail position is offset by LocalItemsCount; for
      // example, tail index 3 is list index 5.
      if (myItemsTail == null) return -1;
      var i = myItemsTail.IndexOf(item);
      return i < 0 ? -1 : (i + 2);
    }

    /// <summary>
    /// Removes and returns true if the passed in item is there based on reference equals.
    /// </summary>
    public bool RemoveElementScanningReversedOrderCheckingReferenceEquals(Action fTerminateNested)
    {
      // Only the inline slots are checked first, then the tail is scanned from its end, so in the
      // tail the last matching reference is the one removed.
      if (ReferenceEquals(myItem0, fTerminateNested))
      {
        RemoveAt(0);
        return true;
      }
      if (ReferenceEquals(myItem1, fTerminateNested))
      {
        RemoveAt(1);
        return true;
      }
      if (myItemsTail != null)
      {
        // Removing from the back of a List avoids shifting later elements when the match is near
        // the end.
        for (var i = myItemsTail.Count - 1; i >= 0; i--)
          if (ReferenceEquals(myItemsTail[i], fTerminateNested))
          {
            myItemsTail.RemoveAt(i);
            return true;
          }
      }
      return false;
    }

    public TItem this[int index]
    {
      [Pure] get
      {
        // ReSharper disable JoinDeclarationAndInitializer
        // ReSharper disable ConvertIfStatementToConditionalTernaryExpression
        // ReSharper disable convertIfStatementToConditionalTernaryExpression
        TItem item;
        if (index < 0) throw new ArgumentOutOfRangeException("index", index, "The index must be nonnegative.");
        if (index == 0)
        {
          item = myItem0;
          if (Equals(item, NULL)) throw new ArgumentOutOfRangeException("index", index, string.Format("There are only {0} items in the list.", Count));
        }
        else
        {
          if (index == 1)
          {
            item = myItem1;
            if (Equals(item, NULL)) throw new ArgumentOutOfRangeException("index", index, string.Format("There are only {0} items in the list.", Count));
          }
          else
          {
            // Any index from 2 up maps into the tail, and with no tail every such index is out of
            // range.
            if (myItemsTail == null || index - LocalItemsCount >= myItemsTail.Count) throw new ArgumentOutOfRangeException("index", index, string.Format("There are only {0} items in the list.", Count));
            item = myItemsTail[index - LocalItemsCount];
          }
        }
        return item;
        // ReSharper restore convertIfStatementToConditionalTernaryExpression
        // ReSharper restore ConvertIfStatementToConditionalTernaryExpression
        // ReSharper restore JoinDeclarationAndInitializer
      }
      set
      {
        if (index < 0) throw new ArgumentOutOfRangeException("index", index, "The index must be nonnegative.");
        if (index == 0)
        {
          // The setter can only overwrite occupied slots and never grows the list. Storing default
          // here would empty a slot and break the packing rule.
          if (Equals(myItem0, NULL)) throw new ArgumentOutOfRangeException("index", index, string.Format("There are only {0} items in the list.", Count));
          myItem0 = value;
        }
        else if (index == 1)
        {
          if (Equals(myItem1, NULL)) throw new ArgumentOutOfRangeException("index", index, string.Format("There are only {0} items in the list.", Count));
          myItem1 = value;
        }
        else
        {
          if (myItemsTail == null || index - LocalItemsCount >= myItemsTail.Count) throw new ArgumentOutOfRangeException("index", index, string.Format("There are only {0} items in the list.", Count));
          myItemsTail[index - LocalItemsCount] = value;
        }
      }
    }

    public bool IsReadOnly { [Pure] get { return false; } }

    [Pure]
    public void CopyTo(TItem[] array, int arrayIndex)
    {
      // CopyTo skips empty inline slots, so only Count elements are written, starting at
      // arrayIndex.
      if (!Equals(myItem0, NULL))
        array[arrayIndex++] = myItem0;
      if (!Equals(myItem1, NULL))
        array[arrayIndex++] = myItem1;
      if (myItemsTail != null)
        myItemsTail.CopyTo(array, arrayIndex);
    }

    /// <summary>
    /// Removes the item at index, shifting any items after it down by one.
    /// </summary>
    public void RemoveAt(int index)
    {
      if (index < 0) throw new ArgumentOutOfRangeException("index", index, "The index must be nonnegative.");
      if (index == 0)
      {
        if (Equals(myItem0, NULL)) throw new ArgumentOutOfRangeException("index", index, string.Format("There are only {0} items in the list.", Count));
        // Removing from slot 0 shifts slot 1 down and pulls the first tail item into slot 1, which
        // keeps the slots packed with no gaps.
        myItem0 = myItem1;
        myItem1 = NULL;
        if (myItemsTail != null && CollectionUtil.Any(myItemsTail))
        {
          myItem1 = myItemsTail[0];
          myItemsTail.RemoveAt(0);
        }
      }
      else if (index == 1)
      {
        if (Equals(myItem1, NULL)) throw new ArgumentOutOfRangeException("index", index, string.Format("There are only {0} items in the list.", Count));
        myItem1 = NULL;
        if (myItemsTail != null && CollectionUtil.Any(myItemsTail))
        {
          myItem1 = myItemsTail[0];
          myItemsTail.RemoveAt(0);
        }
      }
      else
      {
        if (myItemsTail == null || (index - LocalItemsCount >= myItemsTail.Count)) throw new ArgumentOutOfRangeException("index", index, string.Format("There are only {0} items in the list.", Count));
        myItemsTail.RemoveAt(index - LocalItemsCount);
      }
      // Once slot 0 is empty the list holds nothing, so the tail is dropped to match the state
      // that Clear leaves.
      if (Equals(myItem0, NULL))
        myItemsTail = null;
    }

    public bool Remove(TItem item)
    {
      var index = IndexOf(item);
      if (index < 0) return false;
      RemoveAt(index);
      return true;
    }

    /// <summary>
    /// Insert item at index, shifts any items after it up by one to accommodate. If passed index is == Count, then it is same as Add.
    /// </summary>
    public void Insert(int index, TItem item)
    {
      if (index < 0) throw new ArgumentOutOfRangeException("index", index, "The index must be nonnegative.");
      if (Equals(item, NULL)) throw new ArgumentNullException("item", "To optimize away the Count field, the list uses non-Null values to designate used slots. Meaningful Null values are not allowed.");
      if (index == 0)
      {
        // Inserting at the front pushes slot 1 into the tail head and slot 0 into slot 1,
        // preserving order.
        if (!Equals(myItem1, NULL))
        {
          if (myItemsTail == null)
            myItemsTail = new List<TItem>();
          myItemsTail.Insert(0, myItem1);
        }
        myItem1 = myItem0;
        myItem0 = item;
      }
      else if (index == 1)
      {
        // Index 1 is only valid once slot 0 is occupied, because an insert must never leave slot 0
        // empty.
        if (Equals(myItem0, NULL)) throw new ArgumentOutOfRangeException("index", index, string.Format("There are only {0} items in the list.", Count));
        if (!Equals(myItem1, NULL))
        {
          if (myItemsTail == null)
            myItemsTail = new List<TItem>();
          myItemsTail.Insert(0, myItem1);
        }
        myItem1 = item;
      }
      else
      {
        // A tail insert needs both inline slots full, and index may equal Count so that it acts as
        // an append.
        if (Equals(myItem1, NULL) || myItemsTail == null && index > LocalItemsCount || myItemsTail != null && index - LocalItemsCount > myItemsTail.Count)
          throw new ArgumentOutOfRangeException("index", index, string.Format("There are only {0} items in the list.", Count));
        if (myItemsTail == null)
          myItemsTail = new List<TItem>();
        myItemsTail.Insert(index - LocalItemsCount, item);
      }
    }
    #endregion
    #region Enumeration support

    [Pure]
    IEnumerator IEnumerable.GetEnumerator()
    {
      return ((IEnumerable<TItem>)this).GetEnumerator();
    }

    [Pure]
    IEnumerator<TItem> IEnumerable<TItem>.GetEnumerator()
    {
      if (!Equals(myItem0, NULL)) yield return myItem0;
      if (!Equals(myItem1, NULL)) yield return myItem1;
      if (myItemsTail != null)
        foreach (var node in myItemsTail)
          yield return node;
    }
    
    /// <summary>
    /// This enumerator copies the struct, so edits to the original list after GetEnumerator are not
    /// seen by it.
    /// </summary>
    public struct FrugalLocalListEnumerator : IEnumerator<TItem>
    {
      readonly FrugalLocalList<TItem> myList;
      int myIndex;
      TItem myCurrent;
      readonly int myCount;

      internal FrugalLocalListEnumerator(FrugalLocalList<TItem> list)
      {
        myList = list;
        myIndex = 0;
        myCurrent = NULL;
        // The count is taken once, from the list as it was copied here.
        myCount = list.Count; // Structure is immutable, so calling Count once here must work fine.
      }

      #region IEnumerator<T> members
      public void Dispose()
      {
      }

      public bool MoveNext()
      {
        var localList = myList;
        if (myIndex < myCount)
        {
          myCurrent = localList[myIndex];
          myIndex++;
          return true;
        }
        // Setting the index past Count marks enumeration as finished, so later MoveNext calls keep
        // returning false.
        myIndex = myCount + 1;
        myCurrent = NULL;
        return false;
      }

      public TItem Current // use the backing store for immutability
      {
        get { return myCurrent; }
      }

      object IEnumerator.Current
      {
        get { return Current; }
      }

      // I think MS throws NotSupported here for a good reason, and our proper implementation might lead to subtle bugs 
      void IEnumerator.Reset()
      {
        myIndex = 0;
        myCurrent = NULL;
      }
      #endregion
    }

    /// <summary>
    /// This returns a struct enumerator, so a foreach directly over the list does not allocate; the
    /// interface versions box or allocate.
    /// </summary>
    [Pure]
    public FrugalLocalListEnumerator GetEnumerator()
    {
      return new FrugalLocalListEnumerator(this);
    }
    #endregion
    /// <summary>
    /// Performs a shallow copy of the internal memory.
    /// </summary>
    /// <returns></returns>
    public FrugalLocalList<TItem> Clone()
    {
      // as a shallow copy, other than taking a shallow copy of our powerusr-created item list, simply memberwiseclone the entire thing.
      var clone = this;
      // Only the tail List is shared by reference, so it is copied to stop the clone and this list
      // from mutating each other; an empty tail becomes null instead.
      if (myItemsTail != null)
        // ReSharper disable ConvertIfStatementToConditionalTernaryExpression
        if (CollectionUtil.IsEmpty(myItemsTail))
          clone.myItemsTail = null; // prevent clone from having a non-null myItemTails.
        else
          clone.myItemsTail = new List<TItem>(myItemsTail);
      // ReSharper restore ConvertIfStatementToConditionalTernaryExpression
      return clone;
    }
  }
}
