/*
 * Walks one LevelDB-backed map through a native iterator and yields either key-value pairs or keys
 * alone. Init creates the iterator with the map's database and read options, so an enumerator over
 * a snapshot map reads that snapshot. Disposal destroys the iterator. The key comes from
 * myCurrentKey, while the value is unmarshalled from the iterator's current entry on every read of
 * CurrentValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.PersistentMap
{
  internal unsafe partial class LevelDbMapEnumerator<TKey, TValue> : SafeDisposable, IEnumerator<KeyValuePair<TKey, TValue>>, IEnumerator<TKey>
  {
    private IntPtr myIterPtr;
    private bool myStarted, myStartKeyIsGiven;
    private readonly PersistentSortedMapLevelDb<TKey, TValue> myDict;
    private readonly TKey myStartKey;
    private readonly bool myReverseOrder;
    private TKey myCurrentKey;


    internal LevelDbMapEnumerator([NotNull] PersistentSortedMapLevelDb<TKey, TValue> dict, [CanBeNull] TKey startKey,
                                 bool reversedOrder = false)
    {
      myDict = dict;
      myStartKey = startKey;
      myReverseOrder = reversedOrder;
      myStartKeyIsGiven = true;
      Init();
    }

    internal LevelDbMapEnumerator([NotNull] PersistentSortedMapLevelDb<TKey, TValue> dict, bool reversedOrder = false)
      : this(dict, default (TKey), reversedOrder)
    {
      // The delegating constructor first sets the flag to true and this body then clears it, so
      // the default key passed along is not treated as a real start key.
      myStartKeyIsGiven = false;
    }

    private void Init()
    {
      myIterPtr = LevelDbInterop.leveldb_create_iterator(myDict.DbHandle.DbPtr, myDict.DbHandle.ReadOptionsPtr);
      myStarted = false;
    }

    protected override void DisposeUnmanagedResources()
    {
      LevelDbInterop.leveldb_iter_destroy(myIterPtr);
    }

    #region Implementation of IEnumerator

    public void Reset()
    {
      // Destroys the current native iterator and creates a new one with myStarted cleared, so
      // enumeration begins again from the start.
      Dispose();
      Init();
    }

    #endregion

    #region Implementation of IEnumerator<out KeyValuePair<TKey,TValue>>

    object IEnumerator.Current
    {
      get { return Current; }
    }

    TKey IEnumerator<TKey>.Current
    {
      get { return CurrentKey; }
    }

    public KeyValuePair<TKey, TValue> Current
    {
      get { return new KeyValuePair<TKey, TValue>(CurrentKey, CurrentValue); }
    }

    public TKey CurrentKey
    {
      get { return myCurrentKey; }
    }

    public TValue CurrentValue
    {
      get
      {
        IntPtr valueLength;
        byte* valueRawPtr = LevelDbInterop.leveldb_iter_value(myIterPtr, out valueLength);
        // Each read builds a new value from the raw bytes, so a caller that needs the value twice
        // should keep the result.
        TValue value = myDict.ValueMarshaller.Unmarshal(valueRawPtr, valueLength.ToInt32());
        return value;
      }
    }

    #endregion
  }
}
