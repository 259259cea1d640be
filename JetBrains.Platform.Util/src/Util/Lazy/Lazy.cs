/*
 * Builds deferred values: Lazy.Of chooses an implementation that runs a delegate once, creates T
 * through its parameterless constructor once, or wraps a value that is already known, with
 * spin-lock variants when thread safety is asked for. Each implementation tracks creation itself,
 * and the abstract Lazy<T> base uses IsCreated so that ToString says "Value is not created"
 * without forcing the value.
 */
using System;
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.Extension;
using JetBrains.Util.Concurrency;

namespace JetBrains.Util.Lazy
{
  public static class Lazy
  {
    public static Lazy<T> Of<T>([NotNull] Func<T> valueFactory)
    {
      return new JetLazy<T>(valueFactory);
    }

    public static Lazy<T> Of<T>([NotNull] Func<T> valueFactory, bool isThreadSafe)
    {
      if (!isThreadSafe)
        return new JetLazy<T>(valueFactory);
      return new ThreadSafeLazy<T>(valueFactory);
    }

    public static Lazy<T> Of<T>() where T : new()
    {
      return new ConstructLazy<T>();
    }

    /// <summary>
    /// Unlike the parameterless overload this has no new() constraint, so a T without a public
    /// parameterless constructor fails only when Value is first read, with MissingMemberException.
    /// </summary>
    public static Lazy<T> Of<T>(bool isThreadSafe)
    {
      if (!isThreadSafe)
        return new ConstructLazy<T>();
      return new ThreadSafeConstructLazy<T>();
    }

    public static Lazy<T> Of<T>(T value)
    {
      return new JustLazy<T>(value);
    }

    /// <summary>
    /// Single-threaded: clearing the delegate both marks the value as created and drops whatever
    /// the delegate captured; if the delegate throws, it stays set and the next read of Value runs
    /// it again.
    /// </summary>
    sealed class JetLazy<T> : Lazy<T>
    {
      private T myValue;
      private Func<T> myCalculation;

      public JetLazy([NotNull] Func<T> calculation)
      {
        myCalculation = calculation;
        myValue = default(T);
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public override T Value
      {
        get
        {
          if (IsCreated)
            return myValue;
          myValue = myCalculation();
          myCalculation = null;
          return myValue;
        }
      }

      public override bool IsCreated
      {
        get { return myCalculation == null; }
      }
    }

    /// <summary>
    /// Double-checked locking: the unlocked IsCreated check serves reads after creation, and the
    /// second check under the lock stops two threads that both saw the value missing from running
    /// the factory twice.
    /// </summary>
    sealed class ThreadSafeLazy<T> : Lazy<T>
    {
      private SpinWaitLock myLock;
      private T myValue;
      private Func<T> myValueFactory;

      public ThreadSafeLazy(Func<T> valueFactory)
      {
        myValueFactory = valueFactory;
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public override T Value
      {
        get
        {
          if (IsCreated)
            return myValue;
          myLock.Enter();
          try
          {
            if (IsCreated)
              return myValue;
            // The value is assigned before the factory is cleared because IsCreated is derived
            // from the factory being null.
            myValue = myValueFactory();
            myValueFactory = null;
          }
          finally
          {
            myLock.Exit();
          }
          return myValue;
        }
      }

      public override bool IsCreated
      {
        get { return myValueFactory == null; }
      }

      public override string ToString()
      {
        if (myValueFactory != null)
          return "Value is not created";

        return Value.ToString();
      }
    }

    class ConstructLazy<T> : Lazy<T>
    {
      protected T myValue;
      protected bool myCreated;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public override T Value
      {
        get
        {
          if (myCreated)
            return myValue;
          myValue = CreateValue();
          myCreated = true;
          return myValue;
        }
      }

      protected T CreateValue()
      {
        try
        {
          return Activator.CreateInstance<T>();
        }
        catch (MissingMethodException)
        {
          // Activator reports a missing constructor as MissingMethodException, rethrown here with
          // the type name; myCreated stays false, so the next read tries again.
          throw new MissingMemberException(string.Format("The lazily-initialized type {0} does not have a public, parameterless constructor.",
            typeof(T).QuoteIfNeeded()));
        }
      }

      public override bool IsCreated
      {
        get { return myCreated; }
      }
    }

    sealed class ThreadSafeConstructLazy<T> : ConstructLazy<T>
    {
      private SpinWaitLock myLock;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public override T Value
      {
        get
        {
          if (myCreated)
            return myValue;
          myLock.Enter();
          try
          {
            if (myCreated)
              return myValue;
            myValue = CreateValue();
            myCreated = true;
          }
          finally
          {
            myLock.Exit();
          }
          return myValue;
        }
      }
    }

    /// <summary>
    /// Holds its value from construction, so it reports as created from the start and never
    /// computes anything.
    /// </summary>
    sealed class JustLazy<T> : Lazy<T>
    {
      private readonly T myValue;

      public JustLazy(T value)
      {
        myValue = value;
      }

      public override T Value
      {
        get { return myValue; }
      }

      public override bool IsCreated
      {
        get { return true; }
      }
    }
  }

  public abstract class Lazy<T>
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public abstract T Value { get; }

    public abstract bool IsCreated { get; }

    public override string ToString()
    {
      if (!IsCreated)
        return "Value is not created";
    
      return Value.ToString();
    }
  }

}
