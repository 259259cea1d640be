using System;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.Application.PersistentMap
{
  /// <summary>
  /// Only carries a batch size; default(WritePolicy) has BatchSize 0.
  /// </summary>
  public struct WritePolicy
  {
    public WritePolicy(uint batchSize) : this()
    {
      BatchSize = batchSize;
    }

    public uint BatchSize { get; private set; }
  }

  /// <summary>
  /// Builder for persistent cache.
  /// Configuration example:
  /// <code>
  /// CacheBuilder&lt;TKey, TValue&gt;.NewInstance().
  /// WritePolicy(writePolicy).
  /// WriteMiss(writeMiss).
  /// Capacity(10* 1024 * 1024).
  /// CacheLoad(cacheLoad).
  /// Associativity(0).
  /// ConcurrencyLevel(3).
  /// Build(db, underlyingDb);
  /// </code>
  /// </summary>
  /// <typeparam name="TKey">cache key type</typeparam>
  /// <typeparam name="TValue">cache value type</typeparam>
  public sealed class CacheBuilder<TKey, TValue>
  {
    // default settings:
    private int myCapacity = 1024;
    private WritePolicy myWritePolicy;
    private WriteMiss myWriteMiss;
    private int myAssociativity;
    private int myConcurrencyLevel;
    private CacheLoad myCacheLoad;
    /// <summary>
    /// The hash function is stored, but Build does not pass it on to the cache.
    /// </summary>
    private Func<TKey, int> myHashFunction = key => key.GetHashCode();

    private CacheBuilder()
    {
    }

    /// <summary>
    /// Create new CacheBuilder instance with standard values
    /// </summary>
    public static CacheBuilder<TKey, TValue> NewInstance()
    {
      return new CacheBuilder<TKey, TValue>();
    }

    /// <summary>
    /// Only associativity 0 is supported and builds a cache holding the whole map; any other value
    /// throws NotImplementedException.
    /// </summary>
    public ICachedPersistentSortedMap<TKey, TValue> Build(IKeyValueDb db, IPersistentSortedMap<TKey, TValue> underlyingDb)
    {
      if (myAssociativity == 0)
      {
        return new WholePersistentSortedMapDbInMemoryCache<TKey, TValue>(db, underlyingDb, myCapacity, myWritePolicy, myWriteMiss, myCacheLoad, myConcurrencyLevel);
      }
      throw new NotImplementedException("For Associativity !=0 cache is not implemented");
    }

    /// <summary>
    /// Sets hash-function for keys.
    /// Default hash function for key is <code>GetHashCode()</code>
    /// </summary>
    public CacheBuilder<TKey, TValue> HashFunction(Func<TKey, int> hashFunction)
    {
      myHashFunction = hashFunction;
      return this;
    }

    public CacheBuilder<TKey, TValue> WritePolicy(WritePolicy writePolicy)
    {
      myWritePolicy = writePolicy;
      return this;
    }

    public CacheBuilder<TKey, TValue> WriteMiss(WriteMiss writeMiss)
    {
      myWriteMiss = writeMiss;
      return this;
    }

    /// <summary>
    /// Sets cache capacity in entries. Should be greater than 0.
    /// Default value is 1024 entries.
    /// </summary>
    public CacheBuilder<TKey, TValue> Capacity(int capacity)
    {
      // Only zero is rejected; a negative capacity passes this check.
      if (capacity == 0)
        throw new ArgumentException("capacity must be greater than 0");
      myCapacity = capacity;
      return this;
    }

    public CacheBuilder<TKey, TValue> CacheLoad(CacheLoad cacheLoad)
    {
      myCacheLoad = cacheLoad;
      return this;
    }

    /// <summary>
    /// Sets cache associativity
    /// </summary>
    public CacheBuilder<TKey, TValue> Associativity(int associativity)
    {
      myAssociativity = associativity;
      return this;
    }

    /// <summary>
    /// Set concurrency level, i.e. number of segments to support concurrent access 
    /// </summary>
    public CacheBuilder<TKey, TValue> ConcurrencyLevel(int concurrencyLevel)
    {
      // The default of 0 is passed unchanged to the cache unless set.
      myConcurrencyLevel = concurrencyLevel;
      return this;
    }
  }
}
