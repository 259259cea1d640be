using System;
using JetBrains.Annotations;

namespace JetBrains.Util.Concurrency
{
  /// <summary>
  /// How a <see cref="LocalLazy{T}"/> behaves when several threads ask for the value first.
  /// </summary>
  public enum LazyExecutionMode
  {
    /// <summary>No thread safety: use from one thread only.</summary>
    None,
    /// <summary>Threads may run the factory at the same time; the first value stored wins.</summary>
    PublicationOnly,
    /// <summary>The factory runs once; the other threads wait for its value.</summary>
    ExecutionAndPublication
  }

  /// <summary>
  /// A value made by its factory on first use, kept in a field: a struct, so do not copy it before use.
  /// </summary>
  public struct LocalLazy<T>
  {
    private readonly Func<T> myFactory;
    private readonly LazyExecutionMode myMode;
    private volatile bool myIsValueCreated;
    private T myValue;

    public LocalLazy([NotNull] Func<T> factory, LazyExecutionMode mode)
    {
      if (factory == null) throw new ArgumentNullException("factory");
      myFactory = factory;
      myMode = mode;
      myIsValueCreated = false;
      myValue = default(T);
    }

    public bool IsValueCreated
    {
      get { return myIsValueCreated; }
    }

    public T GetValue()
    {
      if (myIsValueCreated)
        return myValue;

      if (myMode == LazyExecutionMode.ExecutionAndPublication)
      {
        lock (myFactory)
        {
          if (!myIsValueCreated)
          {
            myValue = myFactory();
            myIsValueCreated = true;
          }
        }
        return myValue;
      }

      var value = myFactory();
      if (myMode == LazyExecutionMode.PublicationOnly)
      {
        lock (myFactory)
        {
          if (myIsValueCreated)
            return myValue;
          myValue = value;
          myIsValueCreated = true;
        }
        return value;
      }
      myValue = value;
      myIsValueCreated = true;
      return value;
    }
  }

  /// <summary>
  /// A value made on first use by a factory from a parameter given up front; kept in a field, not thread-safe.
  /// </summary>
  public struct LocalLazy<T, TParam>
  {
    private readonly Func<TParam, T> myFactory;
    private readonly TParam myParam;
    private bool myIsValueCreated;
    private T myValue;

    public LocalLazy([NotNull] Func<TParam, T> factory, TParam param)
    {
      if (factory == null) throw new ArgumentNullException("factory");
      myFactory = factory;
      myParam = param;
      myIsValueCreated = false;
      myValue = default(T);
    }

    public bool IsValueCreated
    {
      get { return myIsValueCreated; }
    }

    public T GetValue()
    {
      if (!myIsValueCreated)
      {
        myValue = myFactory(myParam);
        myIsValueCreated = true;
      }
      return myValue;
    }
  }
}
