/*
 * Queues adds and removes against in-memory maps and then applies or discards them as a group.
 * Each Add or Remove casts the target to IPersistentMapWithTransaction and queues an entry under
 * this transaction inside that map, leaving the map's data untouched. Commit tells every map
 * registered in the database to apply its queued entries, and Rollback tells each to drop them.
 * Once finished, the mutating and finishing calls throw, and disposing an unfinished transaction
 * commits it.
 */
using System;
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.Application.PersistentMap
{
  internal class InMemoryDbTransaction : SafeDisposable, IKeyValueDbTransaction
  {
    private readonly InMemoryKeyValueDb myDb;
    /// <summary>
    /// Volatile so that a finish on one thread is seen by checks on another. Only Commit and
    /// Rollback set it.
    /// </summary>
    private volatile bool myTransactionFinished;

    public InMemoryDbTransaction(IKeyValueDb db)
    {
      myDb = (InMemoryKeyValueDb) db;
    }

    protected override void DisposeUnmanagedResources()
    {
      // Disposing without an explicit Commit or Rollback counts as a commit, so queued entries are
      // applied rather than lost.
      if (!myTransactionFinished)
      {
        Commit();
      }
    }

    #region Implementation of IKeyValueDbTransaction

    public void Add<TKey, TValue>(IPersistentSortedMap<TKey, TValue> map, TKey key, TValue value)
    {
      if (myTransactionFinished)
      {
        throw new InvalidOperationException("Transaction is already finished");
      }
      ((IPersistentMapWithTransaction) map).AddAddEntityToTransaction(this, key, value);
    }

    public void Remove<TKey, TValue>(IPersistentSortedMap<TKey, TValue> map, TKey key)
    {
      if (myTransactionFinished)
      {
        throw new InvalidOperationException("Transaction is already finished");
      }
      ((IPersistentMapWithTransaction) map).AddRemoveEntityToTransaction(this, key);
    }

    public void Remove<TKey>(ICollection<TKey> collection, TKey key)
    {
      if (myTransactionFinished)
      {
        throw new InvalidOperationException("Transaction is already finished");
      }
      ((IPersistentMapWithTransaction) collection).AddRemoveEntityToTransaction(this, key);
    }

    public void RemoveByInternalRepresentation(object internalRepresentation)
    {
      if (myTransactionFinished)
      {
        throw new InvalidOperationException("Transaction is already finished");
      }
      throw new NotImplementedException();
    }

    public void Clear()
    {
      if (myTransactionFinished)
      {
        throw new InvalidOperationException("Transaction is already finished");
      }
      ICollection<IPersistentMapWithTransaction> maps;
      // Only the read of Values happens under the database lock. The loop below runs after the
      // lock is released, and the in-memory map takes its own lock in DisposeTransaction.
      lock (myDb.Lock)
        maps = myDb.Maps.Values;
      foreach (IPersistentMapWithTransaction dict in maps)
        dict.DisposeTransaction(this, false);
    }

    public IKeyValueDb GetDb()
    {
      return myDb;
    }


    public void Commit()
    {
      if (myTransactionFinished)
      {
        throw new InvalidOperationException("Transaction is already finished");
      }
      ICollection<IPersistentMapWithTransaction> maps;
      lock (myDb.Lock)
        maps = myDb.Maps.Values;
      foreach (IPersistentMapWithTransaction dict in maps)
        dict.DisposeTransaction(this, true);
      // This is set only after every map has applied its entries, so an exception part-way through
      // the loop leaves the transaction unfinished.
      myTransactionFinished = true;
    }

    public void Rollback()
    {
      if (myTransactionFinished)
      {
        throw new InvalidOperationException("Transaction is already finished");
      }
      // Clear discards the queued entries in every map, and the flag then makes any later call
      // throw.
      Clear();
      myTransactionFinished = true;
    }

    #endregion
  }
}
