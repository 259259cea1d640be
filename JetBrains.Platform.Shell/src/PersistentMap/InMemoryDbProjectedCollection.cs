/*
 * Presents the keys of an in-memory sorted map as a key collection and passes transaction
 * bookkeeping through to that map. The base projection turns each key into a pair with a default
 * value and each pair back into its key. Membership and removal skip the projection and go
 * straight to the map's key lookup, and adding keys is refused. Transaction calls are forwarded
 * unchanged, so entries recorded through this view land in the map's own per-transaction queue.
 */
using System;
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.PersistentMap
{
  internal class InMemoryDbProjectedCollection<TKey, TValue> : ProjectedCollection<TKey, KeyValuePair<TKey, TValue>>,
    IPersistentMapWithTransaction
  {
    private readonly InMemoryPersistentSortedMap<TKey, TValue> myMap;

    public InMemoryDbProjectedCollection(InMemoryPersistentSortedMap<TKey, TValue> map)
      : base(
        map,
        key => new KeyValuePair<TKey, TValue>(key, default (TValue)),
        kvpair => kvpair.Key,
        null)
    {
      // Kept beside OriginalCollection so the transaction methods can reach the map without a
      // cast.
      myMap = map;
    }

    public override bool Contains(TKey item)
    {
      return ((InMemoryPersistentSortedMap<TKey, TValue>) OriginalCollection).ContainsKey(item);
    }

    public override bool Remove(TKey item)
    {
      return ((InMemoryPersistentSortedMap<TKey, TValue>) OriginalCollection).Remove(item);
    }

    public override void Add(TKey item)
    {
      throw new InvalidOperationException("Add is not supported for persistent map collection view");
    }

    public ICollection<T> AsKeyCollection<T>()
    {
      return (ICollection<T>) this;
    }

    #region Implementation of IPersistentMapWithTransaction

    public void AddRemoveEntityToTransaction<TKey1>(IKeyValueDbTransaction transaction, TKey1 obj)
    {
      myMap.AddRemoveEntityToTransaction(transaction, obj);
    }

    public void AddAddEntityToTransaction<TKey1, TValue1>(IKeyValueDbTransaction transaction, TKey1 key, TValue1 val)
    {
      myMap.AddAddEntityToTransaction(transaction, key, val);
    }

    public void DisposeTransaction(IKeyValueDbTransaction transaction, bool commit)
    {
      myMap.DisposeTransaction(transaction, commit);
    }

    #endregion
  }
}
