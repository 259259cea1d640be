/*
 * Offers the persistent-map API over an in-memory SortedDictionary, with a lock around each
 * dictionary access. Direct writes change the dictionary at once. Transactional writes are queued
 * in TransactionData for each transaction and are applied or dropped when the transaction's Commit
 * or Rollback calls DisposeTransaction. AsKeyCollection wraps the map in a key-only view that
 * forwards its transaction calls back here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.PersistentMap
{
  internal partial class InMemoryPersistentSortedMap<TKey, TValue> : IPersistentSortedMap<TKey, TValue>, IPersistentMapWithTransaction
  {
    private readonly IKeyValueDb myDb;
    /// <summary>
    /// Ordered by MarshallerBasedComparator, so key order follows the comparer built from the key
    /// marshaller rather than TKey's own ordering.
    /// </summary>
    private readonly IDictionary<TKey, TValue> myDict;
    /// <summary>
    /// Guards both myDict and TransactionData. Every member that touches them takes this lock,
    /// except GetEnumerator.
    /// </summary>
    private readonly object myLock = new object();
    /// <summary>
    /// Holds the queued add and remove entities for each open transaction. The transaction's key is
    /// removed when it is committed or rolled back.
    /// </summary>
    internal OneToListMap<IKeyValueDbTransaction, TransactionEntity<TKey, TValue>> TransactionData;

    public InMemoryPersistentSortedMap(IKeyValueDb db, IUnsafeMarshaller<TKey> keyMarshaller)
    {
      myDict = new SortedDictionary<TKey, TValue>(new MarshallerBasedComparator(keyMarshaller));
      myDb = db;
      TransactionData = new OneToListMap<IKeyValueDbTransaction, TransactionEntity<TKey, TValue>>();
    }

    #region Implementation of IEnumerable

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
      return myDict.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion

    #region Implementation of ICollection<KeyValuePair<TKey,TValue>>

    public void Add(KeyValuePair<TKey, TValue> item)
    {
      Add(item.Key, item.Value);
    }

    public void Clear()
    {
      lock (myLock)
        myDict.Clear();
    }

    public bool Contains(KeyValuePair<TKey, TValue> item)
    {
      lock (myLock)
        return myDict.Contains(item);
    }

    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
    {
      lock (myLock)
        myDict.CopyTo(array, arrayIndex);
    }

    public bool Remove(KeyValuePair<TKey, TValue> item)
    {
      lock (myLock)
        return ((ICollection<KeyValuePair<TKey, TValue>>) myDict).Remove(item);
    }

    public int Count
    {
      get
      {
        lock (myLock)
          return myDict.Count;
      }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    #endregion

    #region Implementation of IDictionary<TKey,TValue>

    public bool ContainsKey(TKey key)
    {
      lock (myLock)
        return myDict.ContainsKey(key);
    }

    /// <summary>
    /// Add overwrites an existing key instead of throwing, unlike Dictionary.Add. For example,
    /// Add(k, 1) followed by Add(k, 2) leaves one entry, k=2.
    /// </summary>
    public void Add(TKey key, TValue value)
    {
      lock (myLock)
        myDict[key] = value;
    }

    public bool Remove(TKey key)
    {
      lock (myLock)
        return myDict.Remove(key);
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
      lock (myLock)
        return myDict.TryGetValue(key, out value);
    }

    public TValue this[TKey key]
    {
      get
      {
        lock (myLock)
          return myDict[key];
      }
      set
      {
        // Assigning null deletes the key instead of storing null, so after map[k] = null,
        // ContainsKey(k) is false.
        if (value == null)
        {
          Remove(key);
          return;
        }
        lock (myLock)
          myDict[key] = value;
      }
    }

    public ICollection<TKey> Keys
    {
      get
      {
        lock (myLock)
          return myDict.Keys;
      }
    }

    public ICollection<TValue> Values
    {
      get
      {
        lock (myLock)
          return myDict.Values;
      }
    }

    #endregion

    #region Implementation of IPersistentSortedMap<TKey,TValue>

    public IKeyValueDb GetDb()
    {
      return myDb;
    }

    #endregion

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator(bool reveredOrder)
    {
      throw new NotImplementedException();
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator(bool reveredOrder, TKey fromKey)
    {
      throw new NotImplementedException();
    }

    public IPersistentSortedMap<TKey, TValue> GetInSnapshot(IKeyValueDb snapshot)
    {
      throw new NotImplementedException();
    }

    public ICollection<T> AsKeyCollection<T>()
    {
      // The key view exists only for TKey. Asking for any other element type fails here instead of
      // at a later cast.
      if (typeof (T) != typeof (TKey))
      {
        throw new ArgumentException("type argument must be of type " + typeof (TKey) + " but it was " + typeof (T));
      }
      return (ICollection<T>) new InMemoryDbProjectedCollection<TKey, TValue>(this);
    }

    #region Implementation of IPersistentMapWithTransaction

    public void AddRemoveEntityToTransaction<T>(IKeyValueDbTransaction transaction, T obj)
    {
      // IsAssignableFrom accepts a T that equals TKey or derives from it. The cast through object
      // then turns the generic T into TKey.
      if (!typeof (TKey).IsAssignableFrom(typeof (T)))
      {
        throw new ArgumentException("argument must be of type " + typeof (TKey) + ", but it was: " + obj.GetType());
      }
      lock (myLock)
        TransactionData.AddValue(transaction, TransactionHelper.CreateRemove<TKey, TValue>((TKey) (object) obj));
    }

    public void AddAddEntityToTransaction<TK, TV>(IKeyValueDbTransaction transaction, TK key, TV val)
    {
      if (!typeof (TKey).IsAssignableFrom(typeof (TK)))
      {
        throw new ArgumentException("argument must be of type " + typeof (TKey) + ", but it was: " + key.GetType());
      }
      if (!typeof (TValue).IsAssignableFrom(typeof (TV)))
      {
        throw new ArgumentException("argument must be of type " + typeof (TValue) + ", but it was: " + val.GetType());
      }
      lock (myLock)
        TransactionData.AddValue(transaction, TransactionHelper.CreateAdd((TKey) (object) key, (TValue) (object) val));
    }

    public void DisposeTransaction(IKeyValueDbTransaction transaction, bool commit)
    {
      lock (myLock)
      {
        // On commit the queued entities are replayed in list order, so for the same key the last
        // one wins. Queuing add(k,1) then remove(k) leaves k absent, while remove(k) then add(k,1)
        // leaves k=1.
        if (commit)
        {
          var collection = TransactionData[transaction];
          foreach (TransactionEntity<TKey, TValue> entity in collection)
          {
            if (entity.IsRemove)
            {
              myDict.Remove(entity.Key);
            }
            else
            {
              myDict[entity.Key] = entity.Value;
            }
          }
        }
        // Runs on both commit and rollback, so the transaction's queue is dropped either way and a
        // later transaction starts with an empty queue.
        TransactionData.RemoveKey(transaction);
      }
    }

    #endregion

    #region Nested type: MarshallerBasedComparator

    private partial class MarshallerBasedComparator : IComparer<TKey>
    {
      private IUnsafeMarshaller<TKey> myMarshaller;

      public MarshallerBasedComparator(IUnsafeMarshaller<TKey> marshaller)
      {
        myMarshaller = marshaller;
      }
    }

    #endregion
  }
}
