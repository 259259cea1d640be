/*
 * Provides a key-value database driver that keeps its maps in memory and opens no files. The
 * driver singleton opens a database object bound to a lifetime. It then hands out typed maps from
 * that database's dictionary, keyed by a one-byte map id, creating each map on first request under
 * the database lock. Transaction entities record an add or a remove for a key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.Application.PersistentMap
{
  public class InMemoryDbDriver : IKeyValueDbDriver<FileSystemPath, PersistentMapOpenParamsBase>
  {
    public static InMemoryDbDriver Instance = new InMemoryDbDriver();

    private InMemoryDbDriver()
    {
    }

    /// <summary>
    /// The path argument is ignored. Each call returns a new, empty database, so databases from
    /// separate calls share no maps.
    /// </summary>
    public IKeyValueDb OpenDb(FileSystemPath dbOpenParams, Lifetime lifetime)
    {
      return new InMemoryKeyValueDb(lifetime);
    }

    public IPersistentSortedMap<TKey, TValue> GetMap<TKey, TValue>(
      IKeyValueDb db, byte mapUniqueId,
      IUnsafeMarshaller<TKey> keyMarshaller, IUnsafeMarshaller<TValue> valueMarshaller)
    {
      return GetMap<TKey, TValue>(db, PersistentMapOpenParamsBase.NewInstance(mapUniqueId, keyMarshaller, valueMarshaller));
    }

    /// <summary>
    /// The db must be an InMemoryKeyValueDb from this driver, or the cast throws. A map already
    /// stored under the same id is returned; otherwise one is created with only the key marshaller
    /// and stored.
    /// </summary>
    public IPersistentSortedMap<TKey, TValue> GetMap<TKey, TValue>(IKeyValueDb db, PersistentMapOpenParamsBase mapOpenParamsBase)
    {
      var dbmImpl = (InMemoryKeyValueDb)db;
      IPersistentSortedMap<TKey, TValue> map;
      lock (dbmImpl.Lock)
      {
        map = (IPersistentSortedMap<TKey, TValue>)CollectionUtil.GetOrCreateValue(dbmImpl.Maps, mapOpenParamsBase.MapUniqueId,
        () => new InMemoryPersistentSortedMap<TKey, TValue>(db, mapOpenParamsBase.GetKeyMarshaller<TKey>()));
      }
      return map;
    }

    public ICollection<TKey> GetAsKeyCollection<TKey>(IKeyValueDb db, byte mapUniqueId, IUnsafeMarshaller<TKey> keyMarshaller)
    {
      var dbmImpl = (InMemoryKeyValueDb) db;
      ICollection<TKey> map;
      lock (dbmImpl)
      {
        // The map must already exist under this id, since the dictionary indexer throws
        // KeyNotFoundException otherwise. No map is created here.
        map = dbmImpl.Maps[mapUniqueId].AsKeyCollection<TKey>();
      }
      return map;
    }

    public ICollection<TKey> GetAsKeyCollection<TKey>(IKeyValueDb db, PersistentMapOpenParamsBase mapOpenParamsBase)
    {
      var dbmImpl = (InMemoryKeyValueDb)db;
      ICollection<TKey> map;
      lock (dbmImpl.Lock)
      {
        map = GetAsKeyCollection<TKey>(dbmImpl, mapOpenParamsBase.MapUniqueId, mapOpenParamsBase.GetKeyMarshaller<TKey>());
      }
      return map;
    }
  }

  internal class InMemoryKeyValueDb : SafeDisposable, IKeyValueDb
  {
    internal IDictionary<byte, IPersistentMapWithTransaction> Maps;
    internal readonly object Lock = new object();

    /// <summary>
    /// Registering with the lifetime ties disposal to it, and disposal sets Status to Closed. The
    /// dictionary starts with room for ten maps.
    /// </summary>
    public InMemoryKeyValueDb(Lifetime lifetime)
    {
      this.Lifetime = lifetime;
      Lifetime.AddDispose(this);
      this.Status = KeyValueDbStatus.Ready;
      Maps = new Dictionary<byte, IPersistentMapWithTransaction>(10);
    }

    public KeyValueDbStatus Status { get; private set; }

    public IKeyValueDb OpenSnapshot()
    {
      throw new NotImplementedException();
    }

    /// <exception cref="DBException">DB exception</exception>
    public IKeyValueDbTransaction StartTransaction(Lifetime lifetime = null)
    {
      // The lifetime argument is not used. Each transaction is built over this database alone.
      return new InMemoryDbTransaction(this);
    }

    public bool IsSnapshot { get { return false; } }

    public Lifetime Lifetime { get; private set; }

    public bool RemoveOnClose { get; set; }

    protected override void DisposeUnmanagedResources()
    {
      this.Status = KeyValueDbStatus.Closed;
    }
  }

  internal struct TransactionEntity<TKey, TValue>
  {
    internal readonly TKey Key;
    internal readonly TValue Value;
    internal readonly bool IsRemove;

    internal TransactionEntity(TKey key, TValue value, bool isRemove)
    {
      Key = key;
      Value = value;
      IsRemove = isRemove;
    }
  }

  internal static class TransactionHelper
  {
    public static TransactionEntity<TKey, TValue> CreateAdd<TKey, TValue>(TKey key, TValue value)
    {
      return new TransactionEntity<TKey, TValue>(key, value, false);
    }

    public static TransactionEntity<TKey, TValue> CreateRemove<TKey, TValue>(TKey key)
    {
      // A remove carries the default value, so IsRemove, not Value, tells the two kinds apart.
      return new TransactionEntity<TKey, TValue>(key, default(TValue), true);
    }
  }

}
