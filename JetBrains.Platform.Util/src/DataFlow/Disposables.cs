/*
 * Collects disposables and disposes them together in reverse order of addition, guarding the list
 * with a spin lock so adding, removing and the emptiness check can be called from several threads.
 * Dispose takes a snapshot of the list and clears it under the lock, then disposes each item
 * outside the lock, logging each failure so one throwing item does not stop the rest. When
 * finalization is enabled, the first Add into an empty list also inserts a finalizable TryFinally
 * entry whose closing action is this Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.DataFlow
{
  [DebuggerStepThrough]
  public class Disposables : IDisposable
  {
    public static readonly IDisposable Empty = new EmptyDisposable();

    [NotNull]
    private readonly List<IDisposable> myItems = new List<IDisposable>();

    protected SpinWaitLock myLock;

    [NotNull]
    private readonly PropertyId<Disposables> myId;

    private readonly bool myIsFinalizeEnabled;

    /// <summary>
    /// Generates a random name and only accepts finalize = false.
    /// </summary>
    [DebuggerStepThrough]
    public Disposables(bool finalize) : this(StringUtil.GenerateRandomName(), finalize, null)
    {
      // The chained constructor has already run by this point, so this check only rejects the
      // argument; finalizable instances must come through a constructor that takes an explicit id.
      if (finalize)
        throw new ArgumentException("Finalizable Disposables should be given a name", "finalize");
    }

    [DebuggerStepThrough]
    public Disposables([NotNull, Localizable(false)] string id) : this(id, true, null) {}

    [DebuggerStepThrough]
    public Disposables([NotNull] string id, bool finalize) : this(id, finalize, null) {}

    public Disposables([NotNull] string id, bool finalize, [CanBeNull] IEnumerable<IDisposable> items)
    {
      if (id == null)
        throw new ArgumentNullException("id");

      // An empty id is allowed only for non-finalizable instances, because the id becomes the name
      // of the finalizable entry.
      if (finalize && string.IsNullOrEmpty(id))
        throw new ArgumentException("Finalizable Disposables should be given a name", "id");

      myIsFinalizeEnabled = finalize;
      myId = new PropertyId<Disposables>(id);

      if (items != null)
        AddRange(items);
    }


    public bool IsEmpty
    {
      get
      {
        myLock.Enter();
        try
        {
          return myItems.Count == 0;
        }
        finally
        {
          myLock.Exit();
        }
      }
    }

    [NotNull]
    public static Disposables Atomic([NotNull] Action<Disposables> func)
    {
      if (func == null)
        throw new ArgumentNullException("func");

      // Builds a non-finalizable set; if func throws, everything it had added is disposed before
      // the exception is rethrown, so the caller gets either a complete set or nothing.
      var result = new Disposables(false);
      try
      {
        func(result);
      }
      catch
      {
        result.Dispose();
        throw;
      }
      return result;
    }

    [NotNull]
    public Disposables Add([NotNull] IDisposable item)
    {
      if (item == null)
        throw new ArgumentNullException("item");

      myLock.Enter();
      try
      {
        // The finalizable entry goes in at index 0, so reverse-order disposal reaches it last;
        // because Dispose clears the list, the next Add after a Dispose inserts a fresh entry.
        if (myIsFinalizeEnabled && myItems.Count == 0)
          myItems.Add(TryFinally.EnterFinalizableSingleThreaded(myId.ToString(), EmptyAction.Instance, Dispose));
        myItems.Add(item);
      }
      finally
      {
        myLock.Exit();
      }

      return this;
    }

    [NotNull]
    public Disposables Add(params IDisposable[] items)
    {
      return AddRange(items);
    }

    [NotNull]
    public Disposables AddAction([NotNull] Action action)
    {
      return Add(TryFinally.Enter_NoFinalize(action));
    }

    [NotNull]
    public Disposables AddBracket([NotNull] Action opening, [NotNull] Action closing)
    {
      return Add(TryFinally.Enter_NoFinalize(opening, closing));
    }

    [NotNull]
    public Disposables AddRange([NotNull] IEnumerable<IDisposable> items)
    {
      if (items == null)
        throw new ArgumentNullException("items");

      foreach (var item in items)
        Add(item);

      return this;
    }

    public Disposables AddRef([NotNull] object @object)
    {
      if (@object == null)
        throw new ArgumentNullException("object");

      // The lambda captures the object, which keeps it reachable until this set is disposed.
      return AddAction(() => GC.KeepAlive(@object));
    }

    public IDisposable Push([NotNull] IDisposable disposable)
    {
      if (disposable == null)
        throw new ArgumentNullException("disposable");

      // The opening action adds the item; the closing action removes it again without disposing
      // it. If the set was already disposed, TryRemove finds nothing and returns false.
      return TryFinally.Enter_NoFinalize(() => Add(disposable), () => TryRemove(disposable));
    }

    private bool TryRemove([NotNull] IDisposable disposable)
    {
      if (disposable == null)
        throw new ArgumentNullException("disposable");

      myLock.Enter();
      try
      {
        // List.Remove drops only the first matching reference, so an item added twice stays once.
        return myItems.Remove(disposable);
      }
      finally
      {
        myLock.Exit();
      }
    }


    public void Dispose()
    {
      try
      {
        IList<IDisposable> arr;
        myLock.Enter();
        try
        {
          // Copying and clearing under the lock lets item Dispose calls re-enter Add or TryRemove
          // without spinning on a held lock, and leaves the set empty and reusable.
          arr = myItems.ToArray();
          myItems.Clear();
        }
        finally
        {
          myLock.Exit();
        }
        // Items are disposed last-added first; for A, B, C added in that order, C goes first, then
        // B, then A.
        for (var i = arr.Count - 1; i >= 0; i--)
        {
          try
          {
            if (arr[i] != null)
              arr[i].Dispose();
          }
          catch (Exception ex)
          {
            Logger.LogException(ex);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// A no-op disposable; the static Empty field holds a boxed copy of it.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    public struct EmptyDisposable : IDisposable
    {
      public void Dispose() {}
    }
  }
}
