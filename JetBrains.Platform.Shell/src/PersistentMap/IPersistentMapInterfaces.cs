using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Application.PersistentMap
{
  /// <summary>
  /// A dictionary kept in a key-value database, ordered by the marshalled form of its keys.
  /// </summary>
  public interface IPersistentSortedMap<TKey, TValue> : IDictionary<TKey, TValue>
  {
    [NotNull] IKeyValueDb GetDb();
    IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator(bool reveredOrder);
    IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator(bool reveredOrder, TKey fromKey);
    [NotNull] IPersistentSortedMap<TKey, TValue> GetInSnapshot([NotNull] IKeyValueDb snapshot);
  }

  /// <summary>
  /// A persistent map read and written through an in-memory cache.
  /// </summary>
  public interface ICachedPersistentSortedMap<TKey, TValue> : IPersistentSortedMap<TKey, TValue>
  {
  }

  /// <summary>
  /// Changes to the maps of one database, applied together on Commit and dropped on Rollback;
  /// disposing an unfinished transaction commits it.
  /// </summary>
  public interface IKeyValueDbTransaction : IDisposable
  {
    void Add<TKey, TValue>([NotNull] IPersistentSortedMap<TKey, TValue> map, TKey key, TValue value);
    void Remove<TKey, TValue>([NotNull] IPersistentSortedMap<TKey, TValue> map, TKey key);
    void Remove<TKey>([NotNull] ICollection<TKey> collection, TKey key);
    void RemoveByInternalRepresentation(object internalRepresentation);
    void Clear();
    [NotNull] IKeyValueDb GetDb();
    void Commit();
    void Rollback();
  }

  /// <summary>
  /// Changes to a many-to-many database, applied together on Commit and dropped on Rollback.
  /// </summary>
  public interface IManyToManyDbTransaction<TA, TB, TACol, TBCol> : IDisposable
    where TACol : ICollection<TA>
    where TBCol : ICollection<TB>
  {
    void Clear();
    void Commit();
    void Rollback();
  }
}
