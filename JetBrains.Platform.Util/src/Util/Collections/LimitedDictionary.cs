/*
 * Caches per-key results of a caller-supplied function under a lock, holding at most maxCount keys
 * and evicting the earliest-inserted key; a hit does not refresh a key's place.
 */
using System;
using System.Collections.Generic;

namespace JetBrains.Util.Collections
{
  public class LimitedDictionary<TKey, TValue>
  {
    private readonly int myMaxCount;
    private readonly Dictionary<TKey, TValue> myItems = new Dictionary<TKey, TValue>();
    private readonly Queue<TKey> myRecentItems = new Queue<TKey>();

    public LimitedDictionary(int maxCount)
    {
      myMaxCount = maxCount;
    }

    public TValue GetItemWithCache(TKey key, Func<TKey, TValue> eval)
    {
      lock (this)
      {
        TValue value;
        if (!myItems.TryGetValue(key, out value))
        {
          // eval runs while the lock is held; if it throws, nothing is stored.
          value = eval(key);
          if (myItems.Count >= myMaxCount)
          {
            var itemToRemove = myRecentItems.Dequeue();
            myItems.Remove(itemToRemove);
          }
          myRecentItems.Enqueue(key);
          myItems.Add(key, value);
        }
        return value;
      }
    }
  }
}
