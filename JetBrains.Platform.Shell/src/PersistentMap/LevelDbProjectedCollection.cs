/*
 * Exposes the keys of one LevelDB-backed map as a key collection. The underlying map is opened
 * with object values and no value marshaller. The projection maps keys to pairs with a null value
 * and back again, and its enumerator projection reads CurrentKey, which does not touch values.
 * Contains goes to the map's key lookup, and Add is refused.
 */
using System;
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.PersistentMap
{
  internal class LevelDbProjectedCollection<TKey> : ProjectedCollection<TKey, KeyValuePair<TKey, object>>
  {
    internal readonly byte UniqueId;
    internal readonly IUnsafeMarshaller<TKey> KeyMarshaller;

    public LevelDbProjectedCollection(IKeyValueDb db, byte mapUniqueId, IUnsafeMarshaller<TKey> keyMarshaller)
      : base(
        LevelDbDriver.Instance.GetMap<TKey, object>(db, mapUniqueId, keyMarshaller, null),
        key => new KeyValuePair<TKey, object>(key, null),
        kvpair => kvpair.Key,
        enumerator => ((LevelDbMapEnumerator<TKey, object>) enumerator).CurrentKey)
    {
      UniqueId = mapUniqueId;
      KeyMarshaller = keyMarshaller;
    }

    #region Implementation of ICollection<TKey>

    public override bool Contains(TKey item)
    {
      return ((PersistentSortedMapLevelDb<TKey, object>) OriginalCollection).ContainsKey(item);
    }

    public override void Add(TKey item)
    {
      throw new InvalidOperationException("Add is not supported for persistent map collection view");
    }

    #endregion
  }
}
