/*
 * Declares the observable list contract on top of ICollectionEvents, IList<T> and the non-generic
 * IList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// An observable list: its signals also carry the index.
  /// </summary>
  public interface IListEvents<TValue> : ICollectionEvents<TValue>, IList<TValue>, IList
  {
    new ISignal<AddRemoveIndexEventArgs<TValue>> AddRemove { get; }
    new ISignal<BeforeAddRemoveIndexEventArgs<TValue>> BeforeAddRemove { get; }
    new TValue this[int index] { get; set; }
    /// <summary>
    /// Count, IsReadOnly, Clear and RemoveAt are declared again with new because several inherited
    /// interfaces each declare them; without this, calls through IListEvents would be ambiguous.
    /// </summary>
    new int Count { get; }
    new bool IsReadOnly { get; }
    new void Clear();
    new void RemoveAt(int index);
    /// <summary>
    /// Adds or removes the item at the given position, unlike the collection Modify, which takes no
    /// index.
    /// </summary>
    bool Modify(AddRemove action, TValue item, int index, object cookie);
    bool Modify(AddRemove action, Func<TValue> funcGetItemIfAdding, int index, [CanBeNull] object cookie);
  }
}
