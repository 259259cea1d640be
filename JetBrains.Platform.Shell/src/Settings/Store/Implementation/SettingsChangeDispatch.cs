/*
 * Collects settings-change notifications and runs them either in batches on a dedicated dispatcher
 * thread or directly on the calling thread. RegisterForDispatch returns a trigger delegate; each
 * call to it puts the client action into a set guarded by a spin lock, so repeated triggers before
 * a dispatch run that client once. In async mode, the first request into an empty set fires a
 * grouping event, and its handler drains the set on the dispatcher thread. When async is
 * prohibited, requests run immediately unless SuppressThreadDispatch has raised the suspend count;
 * queued requests then run when ResumeThreadDispatch brings the count back to zero.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Logging;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.Application.Settings.Store.Implementation
{
  [ShellComponent]
  public class SettingsChangeDispatch : ISettingsChangeDispatch
  {
    public static readonly TimeSpan OptionChangeGroupingInterval = TimeSpan.FromSeconds(0.1);

    private int mySuspendCount;
    private GroupingEvent myGeventSettingsChanged;

    private readonly JetHashSet<Action> myHashDispatchRequests = new JetHashSet<Action>(ourDelegateComparer);
    /// <summary>
    /// Defaults to the current dispatcher's setting; a non-null constructor argument overrides it.
    /// </summary>
    private readonly bool myIsAsyncProhibited = JetBrains.Threading.JetDispatcher.CurrentDispatcher.IsAsyncBehaviorProhibited;
    private SpinWaitLock myLockDispatchRequests = new SpinWaitLock();
    private readonly ILogger myLogger;

    private static readonly IEqualityComparer<Action> ourDelegateComparer = SystemObjectEqualityComparer<Action>.Instance;

    public SettingsChangeDispatch([NotNull] Lifetime lifetime, [NotNull] ISettingsLogger settingsLogger, [Optional] bool? isAsyncProhibited)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (settingsLogger == null) throw new ArgumentNullException("settingsLogger");

      myLogger = settingsLogger.Logger;

      if (isAsyncProhibited != null)
        myIsAsyncProhibited = isAsyncProhibited.Value;

      if (myIsAsyncProhibited)
        return;

      JetDispatcher dispatcherSettingsChanged = JetDispatcher.CreateDispatcherThread(lifetime, "SettingsChangeDispatch");
      // The grouping event is created on the new dispatcher thread, so its handler runs there.
      dispatcherSettingsChanged.Invoke("InitGrouper", () =>
          {
            GroupingEventHost host = new GroupingEventHost(lifetime, true);
            myGeventSettingsChanged = host.CreateEvent(lifetime, "SettingsChangedGrouped", OptionChangeGroupingInterval, GroupingEventDispatchChanges);
          });
    }

    private void GroupingEventDispatchChanges()
    {
      if (myIsAsyncProhibited)
      {
        myLogger.LogAssertion(new InvalidOperationException("Unexpected call in sync mode."));
      }

      Action[] localHash;
      myLockDispatchRequests.Enter();
      try
      {
        // The set is copied and cleared under the lock, and clients run after the lock is
        // released, so a client that triggers another dispatch can add itself to the set again.
        localHash = myHashDispatchRequests.ToArray();
        myHashDispatchRequests.Clear();
      }
      finally
      {
        myLockDispatchRequests.Exit();
      }

      foreach (Action dispatchClient in localHash)
      {
        myLogger.CatchAsForeignException(dispatchClient);
      }
    }

    Action ISettingsChangeDispatch.RegisterForDispatch(Lifetime lifetime, Action FDispatch)
    {
      // When the registration lifetime ends, any pending request for this client is dropped.
      lifetime.AddAction(() =>
          {
            myLockDispatchRequests.Enter();
            try
            {
              myHashDispatchRequests.Remove(FDispatch);
            }
            finally
            {
              myLockDispatchRequests.Exit();
            }
          });

      return () => DispatchRequested(FDispatch);
    }

    private void DispatchRequested(Action FClient)
    {
      bool fHashWasEmpty;

      if (myIsAsyncProhibited)
      {
        lock (this)
        {
          if (mySuspendCount == 0)
          {
            myLogger.CatchAsForeignException(FClient);
            return;
          }
        }
      }

      myLockDispatchRequests.Enter();
      try
      {
        // Only the transition from empty to non-empty fires the grouping event; later requests
        // join the batch already pending.
        fHashWasEmpty = myHashDispatchRequests.Count == 0;
        myHashDispatchRequests.Add(FClient);
      }
      finally
      {
        myLockDispatchRequests.Exit();
      }

      if (fHashWasEmpty && !myIsAsyncProhibited)
      {
        myGeventSettingsChanged.FireIncoming();
      }
    }

    void ISettingsChangeDispatch.SuppressThreadDispatch()
    {
      if (myIsAsyncProhibited)
      {
        lock (this)
        {
          mySuspendCount++;
        }
      }
    }

    void ISettingsChangeDispatch.ResumeThreadDispatch()
    {
      if (!myIsAsyncProhibited)
        return;

      lock (this)
      {
        // Clients queued during suspension are invoked here, while the instance lock and the spin
        // lock are both still held.
        mySuspendCount--;
        if (mySuspendCount != 0)
          return;
        myLockDispatchRequests.Enter();
        try
        {
          if (!myHashDispatchRequests.Any())
            return;

          Action[] toDispatch = myHashDispatchRequests.ToArray();
          myHashDispatchRequests.Clear();

          foreach (Action dispatchClient in toDispatch)
          {
            myLogger.CatchAsForeignException(dispatchClient);
          }
        }
        finally
        {
          myLockDispatchRequests.Exit();
        }
      }
    }
  }
}
