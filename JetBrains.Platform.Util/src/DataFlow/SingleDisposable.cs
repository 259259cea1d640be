/*
 * Holds one IDisposable at a time. Putting a new one atomically swaps it in, then disposes the old
 * one and logs any failure instead of throwing. Clear and Dispose both put an empty disposable.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  [Obsolete("Use SequentialLifetimes.")]
  public class SingleDisposable : IDisposable
  {
    /// <summary>Sets the new value to an empty action.</summary>
    [NotNull] public SingleDisposable Clear()
    {
      Put(Disposable.Empty);
      return this;
    }

    /// <summary>Sets the new value to the action specified.</summary>
    [NotNull] public SingleDisposable Put([NotNull] IDisposable @new)
    {
      if (@new == null) throw new ArgumentNullException("new");
      var oldValue = Interlocked.Exchange(ref myContainee, @new);
      try
      {
        oldValue.Dispose();
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
      return this;
    }

    /// <summary>Sets the new value to the action specified.</summary>
    [NotNull] public SingleDisposable Put([NotNull] Func<IDisposable> funcNew)
    {
      if (funcNew == null) throw new ArgumentNullException("funcNew");
      // The current value is disposed before funcNew runs, so the old resource is released before
      // the new one is created.
      Put(Disposable.Empty);
      Put(funcNew());
      return this;
    }

    /// <summary>Brackets setting and resetting of variable.</summary>
    [NotNull] public SingleDisposable PutBracket([NotNull] Action FEnter, [NotNull] Action FLeave)
    {
      if (FEnter == null) throw new ArgumentNullException("FEnter");
      if (FLeave == null) throw new ArgumentNullException("FLeave");
      // The old value is released before the bracket is created.
      Put(Disposable.Empty);
      Put(Disposable.CreateBracket(FEnter, FLeave));
      return this;
    }

    /// <summary>
    /// Never null. It starts empty so the first Put always has something to dispose.
    /// </summary>
    [NotNull] private IDisposable myContainee = Disposable.Empty;

    public void Dispose()
    {
      Put(Disposable.Empty);
    }
  }
}
