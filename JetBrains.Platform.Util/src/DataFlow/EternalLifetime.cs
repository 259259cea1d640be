using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.dataStructures;

namespace JetBrains.DataFlow
{
  public static class EternalLifetime
  {
    [NotNull]
    public static Lifetime Instance { get { return Lifetime.Eternal; } }
    [NotNull]
    public static LifetimeDefinition Definition { get { return LifetimeDefinition.Eternal; } }
  }

  public sealed class Lifetime
  {
    [Flags]
    internal enum LifetimeFlags
    {
      Default = 0x00,
      IsEternal = 0x01,
      IsTerminated = 0x02
    }

    /// <remarks>
    /// We could also throw when making the Eternal lifetime nested into a mortal one.
    /// However, it's Client's responsibility that Eternal lifetimes don't have mortal references.
    /// The nested-made-eternal lifetimes are benign: they remain not terminated indefinitely.
    /// </remarks>
    private static readonly bool OptionThrowOnSchedullingInTerminated = true;
    /// <remarks>
    /// There's not much point doing so because you will likely get a memory leak if you try this.
    /// </remarks>
    private readonly static bool OptionRevertSchedulledInTerminated = true;
    /// <summary>
    /// The eternal lifetime is shared; AddAction returns early for it, so its list stays empty and
    /// Terminate does nothing.
    /// </summary>
    internal readonly static Lifetime Eternal = new Lifetime(LifetimeFlags.IsEternal, Logger.Interface);

    private SpinWaitLock myLock;
    private LifetimeFlags myFlags;
    [NotNull]
    private FrugalLocalList<Action> myItems;
    private readonly ILogger myLogger;

    internal Lifetime(LifetimeFlags flags, [NotNull] ILogger logger)
    {
      if (logger == null)
        throw new ArgumentNullException("logger");

      // Only IsEternal may be passed in; a terminated flag is dropped and logged, so a new
      // lifetime never starts out terminated.
      if (flags != (flags & LifetimeFlags.IsEternal))
      {
        // Unexpected flag.
        logger.LogAssertion(new ArgumentOutOfRangeException("flags", flags, "The only allowed flag is IsEternal."));
        flags &= LifetimeFlags.IsEternal;
      }
      myFlags = flags;
      myLogger = logger;
    }

    [NotNull]
    public Lifetime AddDispose([NotNull] IDisposable item)
    {
      if (item == null)
        throw new ArgumentNullException("item");

      return AddAction(() => item.Dispose());
    }

    private void ReportTerminatedLifetime(string sAnotherLifetimeRelation = null)
    {
      if (!OptionThrowOnSchedullingInTerminated)
        return;

      string sObjectName = GetType().Name;
      string sIdentity = "";
      throw new ObjectDisposedException(sObjectName,
        string.Format("The {1}{0}lifetime has already been terminated.", StringUtil.IsEmpty(sAnotherLifetimeRelation) ? "" : (sAnotherLifetimeRelation.Trim() + ' '), sIdentity));
    }

    [NotNull]
    public Lifetime AddAction([NotNull] Action F)
    {
      if (F == null)
        throw new ArgumentNullException("F");

      // An eternal lifetime never terminates, so actions given to it are dropped rather than kept
      // forever.
      if ((myFlags & LifetimeFlags.IsEternal) != 0)
        return this;

      bool bIsAlreadyTerminated = false;
      // Notice: For the thread from which the termination happens, we could return the whole thing directly from within the nested lock.
      // However, if this wasn't the termination thread, we could have erroneously returned without waiting for the nested() termination.

      myLock.Enter();
      try
      {
        if ((myFlags & LifetimeFlags.IsTerminated) != 0)
        {
          // Already terminated by another thread. Handle this outside of the lock.
          bIsAlreadyTerminated = true;
        }
        else
        {
          // The empty action is not stored, but only when alive; on a terminated lifetime it still
          // goes to the report below.
          if (ReferenceEquals(F, EmptyAction.Instance))
            return this;
          myItems.Add(F);
        }
      }
      finally
      {
        myLock.Exit();
      }

      if (bIsAlreadyTerminated)
      {
        // Since the action would never run otherwise, it is run at once, with its exception
        // caught, before the terminated report throws.
        if (OptionRevertSchedulledInTerminated)
          myLogger.CatchAsForeignException(F);
        // Notice: We do not catch the exception above: This way, the stack trace of the exception would include AttachNested() call context which is helpful for identification.
        ReportTerminatedLifetime();
        return this;
      }

      return this;
    }

    [NotNull]
    public Lifetime AddBracket([NotNull, InstantHandle] Action FOpening, [NotNull] Action FClosing)
    {
      if (FOpening == null)
        throw new ArgumentNullException("FOpening");
      if (FClosing == null)
        throw new ArgumentNullException("FClosing");

      // This check is made without the lock; a termination racing past it is caught again inside
      // AddAction, after FOpening has already run.
      if ((myFlags & LifetimeFlags.IsTerminated) != 0)
      {
        ReportTerminatedLifetime(); // DOES THROW WHEN FEATURE ENABLED: OptionThrowOnSchedullingInTerminated
        return this;
      }

      // FOpening runs before FClosing is queued; if FOpening throws, no closing is registered.
      if (!ReferenceEquals(FOpening, EmptyAction.Instance))
        FOpening();

      return AddAction(FClosing);
    }

    [NotNull]
    public Lifetime AddRef([NotNull] object @object)
    {
      if (@object == null)
        throw new ArgumentNullException("object");

      // Holds a reference from the action list, keeping the object reachable until termination.
      return AddAction(() => GC.KeepAlive(@object));
    }

    internal void AttachNested([NotNull] LifetimeDefinition defNested, bool isPossiblyAlreadyTerminated = false)
    {
      if (defNested == null)
        throw new ArgumentNullException("defNested");

      // Note: A LifetimeDefinition without a lifetime does exist. Don't bother avoiding null pointer dereferencing.
      Lifetime lifetimeNested = defNested.Lifetime;

      if (0 != (myFlags & LifetimeFlags.IsEternal))
        return;
      // An eternal nested lifetime cannot be ended by its parent, so no link is made.
      if (0 != (lifetimeNested.myFlags & LifetimeFlags.IsEternal))
        return;  // may not terminate this guy

      bool bIsAlreadyTerminated = false;

      // NOTICE: This double-locking technique assumes that lifetimeNested.myLock and this.myLock are different locks.
      lifetimeNested.myLock.Enter();
      try
      {
        if (0 != (lifetimeNested.myFlags & LifetimeFlags.IsTerminated))
        {
          if (!isPossiblyAlreadyTerminated)
            ReportTerminatedLifetime("nested"); // DOES THROW WHEN FEATURE ENABLED: OptionThrowOnSchedullingInTerminated
          return;
        }

        // Remove them on unbinding the nested lifetime.
        // An Action object is used to track unbinding upon nested lifetime termination but outer lifetime being still alive.
        Action terminateNested = () => defNested.Terminate();
        // When the outer lifetime terminates, the remove-nested action exists in the outer lifetime but not in the nested one.
        myLock.Enter();
        try
        {
          if (0 != (myFlags & LifetimeFlags.IsTerminated))
            bIsAlreadyTerminated = true;
          else
            myItems.Add(terminateNested);
        }
        finally
        {
          myLock.Exit();
        }
        // When the nested lifetime ends first, it removes its entry from the outer list, so a
        // long-lived parent does not keep dead children.
        lifetimeNested.AddAction(delegate
          {
            myLock.Enter();
            try
            {
              myItems.RemoveElementScanningReversedOrderCheckingReferenceEquals(terminateNested);
            }
            finally
            {
              myLock.Exit();
            }
          });
      }
      finally
      {
        lifetimeNested.myLock.Exit();
      }

      if (bIsAlreadyTerminated)
      {
        // The forward-nested lifetime and the outer lifetime are terminated only
        // when the other is terminated... unless we're awfully sorry.
        if (OptionRevertSchedulledInTerminated)
          defNested.Terminate();

        // The scheduled actions will be executed. There will be Terminate-Terminate-Cleanup-Cleanup.
        ReportTerminatedLifetime(); // DOES THROW WHEN FEATURE ENABLED: OptionThrowOnSchedullingInTerminated
      }
    }

    public bool IsTerminated { get { return 0 != (myFlags & LifetimeFlags.IsTerminated); } }
    internal void Terminate()
    {
      if ((myFlags & LifetimeFlags.IsEternal) != 0)
        return;

      try
      {
        IList<Action> rgItems;
        myLock.Enter();
        try
        {
          // NOTICE: Ordering.
          // Consider the "if-terminated do-synchronous, if-alive do-asynchronous" pattern:
          // We MUSTN'T have a hole between (1) checking-the-flag and (2) adding the delegate/event to the list not removable so quickly, or our delegate/event MIGHTN'T run until much later.
          // Therefore the terminated flag must be set BEFORE the actions run.

          rgItems = myItems.ToArray();
          myItems.Clear();
          // The flag is set under the same lock AddAction takes, so every action is either in this
          // snapshot or sees the flag and is handled at once.
          myFlags |= LifetimeFlags.IsTerminated;
          System.Threading.Thread.MemoryBarrier();
        }
        finally
        {
          myLock.Exit();
        }

        // Runs in reverse order of registration, so later actions, which may depend on earlier
        // ones, are undone first.
        for (int i = rgItems.Count - 1; i >= 0; i--)
        {
          try
          {
            if (rgItems[i] != null)
              // the item has been removed
              rgItems[i]();
          }
          catch (Exception ex)
          {
            // Each action's exception is logged and the loop goes on, so one failing action does
            // not stop the rest.
            myLogger.LogForeignException(ex);
          }
        }
      }
      catch (Exception ex)
      {
        myLogger.LogAlgorithmError(ex);
      }
    }
  }

  public sealed class LifetimeDefinition : IDisposable
  {
    internal static readonly LifetimeDefinition Eternal = new LifetimeDefinition("Eternal", Lifetime.LifetimeFlags.IsEternal, Logger.Interface);

    [NotNull] private readonly Lifetime myLifetime;
    internal LifetimeDefinition([NotNull] string id, Lifetime.LifetimeFlags flags, [NotNull] ILogger logger)
    {
      if (id == null)
        throw new ArgumentNullException("id");
      if (logger == null)
        throw new ArgumentNullException("logger");
      // The id is only checked for null and is not stored on the lifetime.
      myLifetime = new Lifetime(flags, logger);
    }

    public void Terminate()
    {
      myLifetime.Terminate();
    }

    /// <summary>
    /// Disposing a definition terminates its lifetime.
    /// </summary>
    public void Dispose()
    {
      Terminate();
    }

    public bool IsTerminated { get { return myLifetime.IsTerminated; } }

    [NotNull]
    public Lifetime Lifetime { get { return myLifetime; } }
  }

  public static class LifetimeEx
  {
    // Some shortcuts.

    [NotNull, Obsolete("Pass lifetime to function instead of disposing of its result. If you really have to, use AddDispose().")]
    public static Lifetime Add([NotNull] this Lifetime thіs, [NotNull] IDisposable item)
    {
      thіs.AddDispose(item);
      return thіs;
    }

    [NotNull, Obsolete("Pass lifetime to function instead of disposing of its result. If you really have to, use AddDispose().")]
    public static Lifetime Add([NotNull] this Lifetime thіs, params IDisposable[] items)
    {
      AddDispose(thіs, items);
      return thіs;
    }

    [NotNull]
    public static Lifetime AddDispose([NotNull] this Lifetime thіs, [NotNull] params IDisposable[] items)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (items == null)
        throw new ArgumentNullException("items");

      foreach (IDisposable item in items)
        thіs.AddDispose(item);
      return thіs;
    }

    [NotNull]
    public static Lifetime AssertEverTerminated([NotNull] this Lifetime thіs, [NotNull] string identity)
    {
      if (StringUtil.IsEmpty(identity))
        throw new ArgumentNullException("identity");

      // A do-nothing finalizable bracket: if the lifetime is collected while still alive, its
      // finalizer logs the message. Ending the lifetime disposes it and silences the log.
      thіs.AddDispose(Disposable.CreateBracket_FinalizableFreeThreaded(
        identity, EmptyAction.Instance, EmptyAction.Instance,
        string.Format("The {0} lifetime has never been terminated. Some resources might have leaked.", StringUtil.QuoteIfNeeded(identity))
        ));
      return thіs;
    }

    [NotNull]
    public static LifetimeDefinition EnsureEverTerminated_SingleThreaded([NotNull] this LifetimeDefinition thіs, [NotNull] string identity)
    {
      if (StringUtil.IsEmpty(identity))
        throw new ArgumentNullException("identity");

      // Unlike AssertEverTerminated, the closing ends the lifetime itself; from a finalizer it is
      // posted to the thread that created it.
      thіs.Lifetime.AddDispose(Disposable.CreateBracket_FinalizableSingleThreaded(identity, EmptyAction.Instance, () => thіs.Terminate(),
        string.Format("The {0} lifetime has been emergency terminated on its home thread upon being lost by its owner.", StringUtil.QuoteIfNeeded(identity))
        ));
      return thіs;
    }

    [NotNull]
    public static LifetimeDefinition EnsureEverTerminated_FreeThreaded([NotNull] this LifetimeDefinition thіs, [NotNull] string identity)
    {
      if (StringUtil.IsEmpty(identity))
        throw new ArgumentNullException("identity");

      // Free-threaded: if lost, Terminate runs on the finalizer thread, so its actions must be
      // able to run off the home thread.
      thіs.Lifetime.AddDispose(Disposable.CreateBracket_FinalizableFreeThreaded(identity, EmptyAction.Instance, () => thіs.Terminate(),
        string.Format("The {0} lifetime has been emergency terminated on the finalizer thread upon being lost by its owner.", StringUtil.QuoteIfNeeded(identity))
      ));
      return thіs;
    }

    public static void AssertIsAlive([NotNull] this Lifetime thіs)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");

      if (thіs.IsTerminated)
        throw new ObjectDisposedException(typeof(Lifetime).Name, string.Format("The lifetime has already been terminated."));
    }

    public static void LogAssertIsAlive([NotNull] this Lifetime thіs)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");

      if (thіs.IsTerminated)
        Logger.LogException(new ObjectDisposedException(typeof(Lifetime).Name, string.Format("The lifetime has already been terminated.")));
    }

    public static void AssertIsAlive([NotNull] this LifetimeDefinition thіs)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");

      if (thіs.IsTerminated)
        throw new ObjectDisposedException(typeof(Lifetime).Name, string.Format("The lifetime has already been terminated."));
    }

    public static void LogAssertIsAlive([NotNull] this LifetimeDefinition thіs)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");

      if (thіs.IsTerminated)
        Logger.LogException(new ObjectDisposedException(typeof(Lifetime).Name, string.Format("The lifetime has already been terminated.")));
    }
  }

  public static class ObsoleteLifetimeEx
  {
    [Obsolete("Use Lifetimes.Define passing the outer lifetime as a parent lifetime.")]
    [NotNull]
    public static ObsoleteLifetimeAndDefinitionAtTheSameTime OpenNested(this Lifetime thіs)
    {
      throw new System.NotSupportedException("Obsolete.");
    }
  }
}
