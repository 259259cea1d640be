using System;
using System.Threading;
using JetBrains.Annotations;

namespace JetBrains.Util.Caches
{
  #region Interfaces

  /// <summary>
  /// Contains a cached value.
  /// </summary>
  /// <typeparam name="T">Contained value type.</typeparam>
  public interface ICachedValueBase<T>
    where T : class
  {

    /// <summary>
    /// Sets new value to this instance.
    /// </summary>
    void Set([CanBeNull] T value);

    /// <summary>
    /// Removes a value from this instance.
    /// </summary>
    void Clear();

    /// <summary>
    /// Returns a value from this instance or null if none.
    /// </summary>
    /// <returns>A value from this instance or null if none.</returns>
    [CanBeNull]
    T TryGet();
  }

  /// <summary>
  /// Contains a cached value.
  /// </summary>
  /// <typeparam name="T">Contained value type.</typeparam>
  public interface ICachedValue<T> : ICachedValueBase<T> where T : class
  {
    /// <summary>
    /// Returns a value from this instance or creates it if it doesn't have one..
    /// </summary>
    /// <returns>A value from this instance.</returns>
    [NotNull]
    T GetOrCreate();
  }

  /// <summary>
  /// Contains a cached value.
  /// </summary>
  /// <typeparam name="T">Contained value type.</typeparam>
  /// <typeparam name="TParam">GetOrCreate parameter.</typeparam>
  public interface IParametrizedCachedValue<T, in TParam> : ICachedValueBase<T> where T : class
  {
    /// <summary>
    /// Returns a value from this instance or creates it if it doesn't have one.
    /// </summary>
    /// <returns>A value from this instance.</returns>
    [NotNull]
    T GetOrCreate(TParam parameter);
  }

  #endregion

  #region Strong caching

  /// <summary>
  /// Contains a strong cached value.
  /// </summary>
  /// <remarks>In this cache a value is held against GC.</remarks>
  /// <typeparam name="T">Contained value type.</typeparam>
  /// <typeparam name="TParam">Value producer parameter.</typeparam>
  [ThreadSafe]
  internal sealed class StrongCachedValue<T, TParam> : ICachedValue<T>, IParametrizedCachedValue<T, TParam> where T : class
  {
    /// <summary>
    /// Volatile so every thread sees the latest Set or Clear without locking.
    /// </summary>
    private volatile T myValue;

    /// <summary>
    /// Create a strong cached value wrapper.
    /// </summary>
    public StrongCachedValue() { }

    /// <summary>
    /// Create a strong cached value wrapper.
    /// </summary>
    /// <param name="value">Value to initialize cache.</param>
    public StrongCachedValue(T value)
    {
      Set(value);
    }

    /// <summary>
    /// Never produces anything: it returns null until a value is set, despite the NotNull contract.
    /// </summary>
    public T GetOrCreate()
    {
      return myValue;
    }

    /// <summary>
    /// The parameter is ignored; the type argument exists only to satisfy the parametrized
    /// interface.
    /// </summary>
    public T GetOrCreate(TParam parameter)
    {
      return myValue;
    }

    public void Set(T value)
    {
      myValue = value;
    }

    public void Clear()
    {
      myValue = null;
    }

    public T TryGet()
    {
      return myValue;
    }
  }

  #endregion

  #region Weak caching

  /// <summary>
  /// Class containing parametrized cached value implementation.
  /// </summary>
  /// <typeparam name="T">Contained value type.</typeparam>
  /// <typeparam name="TCacheItem">Items held by cache.</typeparam>
  /// <typeparam name="TParameter">Value producer parameter.</typeparam>
  [ThreadSafe]
  internal sealed class WeakParametrizedCachedValue<T, TParameter, TCacheItem> : WeakCachedValueBase<T, TCacheItem>,
    IParametrizedCachedValue<T, TParameter>
    where T : class, TCacheItem
  {
    /// <summary>
    /// Called under the lock only when the weak target is gone, so one thread at a time recreates
    /// the value.
    /// </summary>
    private readonly Func<TParameter, T> myProducer;

    /// <summary>
    /// Create weak parametrized cached value.
    /// </summary>
    /// <param name="producer">Value producing fucntion</param>
    /// <param name="cache">Cache</param>
    /// <param name="initialValue">Initial cache value</param>
    /// <param name="cacheTouchFrequency">Each N`th call to GetOrCreate function will bubble cache item to the MRU position.</param>
    public WeakParametrizedCachedValue(Func<TParameter, T> producer, IWeakRefRetainerCache<T> cache, T initialValue = null, int cacheTouchFrequency = 1)
      : base(cache, initialValue, cacheTouchFrequency)
    {
      myProducer = producer;
    }

    public T GetOrCreate(TParameter parameter)
    {
      // First read without the lock is the fast path; the second read under the lock stops two
      // threads producing at once.
      var value = Ref.Target;
      if (value == null)
        lock (this)
        {
          value = Ref.Target;
          if (value == null)
          {
            value = myProducer(parameter);
            Ref.Target = value;
          }
        }
        
      // Touches the retaining cache on every Nth call so a live value stays recent there and its
      // strong hold keeps the weak reference alive.
      if((Interlocked.Increment(ref UsageCount) % CacheTouchFrequency) == 0)
        Cache.Touch(value);

      return value;
    }
  }

  /// <summary>
  /// Class containing cached value implementation.
  /// </summary>
  /// <typeparam name="T">Contained value type.</typeparam>
  /// <typeparam name="TCacheItem">Items held by cache.</typeparam>
  [ThreadSafe]
  internal sealed class WeakCachedValue<T, TCacheItem> : WeakCachedValueBase<T, TCacheItem>, ICachedValue<T>
    where T: class, TCacheItem
  {
    private readonly Func<T> myProducer;

    /// <summary>
    /// Create weak cached value.
    /// </summary>
    /// <param name="producer">Value producing fucntion</param>  
    /// <param name="cache">Cache</param>
    /// <param name="initialValue">Initial cache value</param>
    /// <param name="cacheTouchFrequency">Each N`th call to GetOrCreate function will bubble cache item to the MRU position.</param>
    public WeakCachedValue(Func<T> producer, IWeakRefRetainerCache<T> cache, T initialValue = null, int cacheTouchFrequency = 1)
      : base(cache, initialValue, cacheTouchFrequency)
    {
      myProducer = producer;
    }

    public T GetOrCreate()
    {
      var value = Ref.Target;
      if (value == null)
        lock (this)
        {
          value = Ref.Target;
          if (value == null)
          {
            // If the producer throws, nothing is stored and the next call retries.
            value = myProducer();
            Ref.Target = value;
          }
        }

      if ((Interlocked.Increment(ref UsageCount)%CacheTouchFrequency) == 0)
        Cache.Touch(value);

      return value;
    }
  }

  /// <summary>
  /// Holds the value weakly; the retaining cache passed in is what keeps it strongly reachable
  /// between uses.
  /// </summary>
  internal abstract class WeakCachedValueBase<T, TCacheItem>
    where T: class, TCacheItem
  {
    protected WeakReference<T> Ref;

    protected IWeakRefRetainerCache<T> Cache;

    protected int CacheTouchFrequency;

    protected int UsageCount;

    protected WeakCachedValueBase(IWeakRefRetainerCache<T> cache, T initialValue, int cacheTouchFrequency)
    {
      // A null initial value leaves the reference empty, so the first GetOrCreate produces.
      Ref = new WeakReference<T>(initialValue);
      Cache = cache;

      UsageCount = 0;

      // Zero would make the modulo in GetOrCreate divide by zero, so only positive frequencies are
      // accepted.
      if (cacheTouchFrequency <= 0)
        throw new ArgumentException("cacheTouchFrequency: " + cacheTouchFrequency);

      CacheTouchFrequency = cacheTouchFrequency;
    }

    public void Set(T value)
    {
      // The cache is touched before storing so the new value is already retained when it becomes
      // visible.
      Cache.Touch(value);
      Ref.Target = value;
    }

    public void Clear()
    {
      // Unlocked check skips the lock when already empty; the recheck under the lock keeps Remove
      // and clearing paired.
      if (TryGet() != null)
        lock (this)
        {
          var value = Ref.Target;
          if (value != null)
          {
            Cache.Remove(value);
            Ref.Target = null;
          }
        }
    }

    public T TryGet()
    {
      return Ref.Target;
    }
  }

  #endregion

  #region Extension methods

  /// <summary>
  /// A class containing a collections of helper extension methods related to <see cref="ICachedValue{T}"/>. 
  /// </summary>
  public static class CachedValues
  {
    #region Creation methods

    /// <summary>
    /// Creates a weak cached value.
    /// </summary>
    /// <typeparam name="T">Cached value type</typeparam>
    /// <typeparam name="TCacheItem">Type of items held by cache.</typeparam>
    /// <param name="producer">Value producing function.</param>
    /// <param name="cache">Cache.</param>
    /// <param name="initialValue">Initial cache value</param>
    /// <param name="cacheTouchFrequency">Each N`th call to <see cref="ICachedValue{T}.GetOrCreate()"/> will bubble cache item to the MRU position.</param>
    /// <returns>A weak cached value.</returns>
    [NotNull, ReturnsThreadSafe]
    public static ICachedValue<T> CreateWeakCachedValue<T, TCacheItem>([NotNull] Func<T> producer,
      [NotNull] IWeakRefRetainerCache<TCacheItem> cache,
      [CanBeNull] T initialValue = null, int cacheTouchFrequency = 1)
      where T : class, TCacheItem
    {
      return new WeakCachedValue<T, TCacheItem>(producer, cache, initialValue, cacheTouchFrequency);
    }

    /// <summary>
    /// Creates a parametrized weak cached value.
    /// </summary>
    /// <typeparam name="T">Cached value type.</typeparam>
    /// <typeparam name="TParam">Type of parameter passed to producer.</typeparam>
    /// <typeparam name="TCacheItem">Type of items held by cache.</typeparam>
    /// <param name="producer">Value producing fucntion.</param>
    /// <param name="cache">Cache.</param>
    /// <param name="initialValue">Initial cache value</param>
    /// <param name="cacheTouchFrequency">Each N`th call to <see cref="IParametrizedCachedValue{T,TParam}.GetOrCreate(TParam)"/> will bubble cache item to the MRU position.</param>
    /// <returns>A weak cached value.</returns>
    [NotNull, ReturnsThreadSafe]
    public static IParametrizedCachedValue<T, TParam> CreateWeakParametrizedCachedValue<T, TParam, TCacheItem>(
      Func<TParam, T> producer, IWeakRefRetainerCache<TCacheItem> cache, T initialValue = null,
      int cacheTouchFrequency = 1)
      where T : class, TCacheItem
    {
      return new WeakParametrizedCachedValue<T, TParam, TCacheItem>(producer, cache, initialValue,
        cacheTouchFrequency);
    }

    /// <summary>
    /// Creates a strong cached value.
    /// </summary>
    /// <typeparam name="T">Contained value type.</typeparam>
    /// <param name="initialValue">Initial cache value</param>
    /// <returns>A strong cached value.</returns>
    [NotNull, ReturnsThreadSafe]
    public static ICachedValue<T> CreateStrongCachedValue<T>([CanBeNull] T initialValue = null) where T : class
    {
      return new StrongCachedValue<T, object>(initialValue);
    }

    /// <summary>
    /// Creates a strong parametrized cached value.
    /// </summary>
    /// <typeparam name="T">Cached value type</typeparam>
    /// <typeparam name="TParam">Producer parameter type</typeparam>
    /// <param name="initialValue">Initial cache value.</param>
    /// <returns>A strong cached value.</returns>
    [NotNull, ReturnsThreadSafe]
    public static IParametrizedCachedValue<T, TParam> CreateStrongParametrizedCachedValue<T, TParam>([CanBeNull] T initialValue = null) where T : class
    {
      return new StrongCachedValue<T, TParam>(initialValue);
    }

    #endregion

    #region Extension methods

    /// <summary>
    /// Checks if <paramref name="cachedValue"/> contains a cached value.
    /// </summary>
    /// <returns>True if <paramref name="cachedValue"/> contains a value.</returns>
    [ThreadSafe]
    public static bool HasValue<T>(this ICachedValueBase<T> cachedValue) where T : class
    {
      return cachedValue.TryGet() != null;
    }

    /// <summary>
    /// Sets a given value into <paramref name="cachedValue"/> if it's empty.
    /// </summary>
    /// <param name="cachedValue">Cached value.</param>
    /// <param name="functor">Value producing factory.</param>
    [ThreadSafe]
    public static void SetIfNull<T, TInheritor>(this ICachedValueBase<T> cachedValue, System.Func<TInheritor> functor)
      where T : class where TInheritor : T
    {
      // Double-checked under a lock on the holder itself; the same object is locked by the weak
      // holders' GetOrCreate and Clear.
      if (cachedValue.TryGet() == null)
        lock (cachedValue)
          if (cachedValue.TryGet() == null)
            cachedValue.Set(functor());
    }

    /// <summary>
    /// Sets a given value into <paramref name="cachedValue"/> if it's empty.
    /// </summary>
    /// <param name="cachedValue">Cached value.</param>
    /// <param name="functor">Value producing factory.</param>
    /// <param name="param">Parameter passed to the factory.</param>
    [ThreadSafe]
    public static void SetIfNull<T, TParam, TInheritor>(this ICachedValueBase<T> cachedValue, System.Func<TParam, TInheritor> functor, TParam param)
      where T : class where TInheritor : T
    {
      if (cachedValue.TryGet() == null)
        lock (cachedValue)
          if (cachedValue.TryGet() == null)
            cachedValue.Set(functor(param));
    }


    #endregion
  }

  #endregion
}
