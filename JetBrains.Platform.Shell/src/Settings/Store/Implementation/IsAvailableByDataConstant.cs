/*
 * Decides availability by reading one data constant from a context and comparing it with a fixed
 * value, and groups many such checks so that one read serves them all. OptimizedGroup accepts only
 * checks on the very same constant instance and files each item under its expected value. On
 * evaluation it reads the constant once and adds the items filed under the value found. When shell
 * locks are given, each read runs under a read lock, entered through a reentrancy guard or,
 * failing that, by a timed acquire.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.Application.Settings.Store.Implementation {
  public class IsAvailableByDataConstant<TDataConstant> : IIsAvailableOptimization where TDataConstant : class {
    /// <summary>
    /// Wait limit passed to TryAcquireReadLock when the reentrancy guard refuses to run the read.
    /// </summary>
    private static readonly int myReadLockTimeout = 10000;
    private readonly Lifetime myLifetime;
    [NotNull] public readonly DataConstant<TDataConstant> Constant;
    [NotNull] public readonly TDataConstant Value;
    private readonly IShellLocks myLocks;

    public IsAvailableByDataConstant([NotNull] Lifetime lifetime, [NotNull] DataConstant<TDataConstant> constant, [NotNull] TDataConstant value, IShellLocks locks = null) {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (constant == null) throw new ArgumentNullException("constant");
      if (value == null) throw new ArgumentNullException("value");

      myLifetime = lifetime;
      Constant = constant;
      Value = value;
      myLocks = locks;
    }

    bool IIsAvailable.IsAvailable([NotNull] IDataContext context) {
      if (context == null) throw new ArgumentNullException("context");

      // An empty context never matches, and the lifetime is asserted alive only for non-empty
      // contexts.
      if (context.IsEmpty) return false;
      myLifetime.AssertIsAlive();
      // Static Equals treats missing (null) data as a mismatch, because Value is never null.
      if (myLocks == null) return Equals(context.GetData(Constant), Value);
      var retval = false;
      // If the guard refuses to run the lambda, a timed read-lock acquire is tried instead; if
      // that also fails, the result stays false.
      if (!myLocks.ReentrancyGuard.TryExecute("AccessDataContext", () => {
        using (myLocks.UsingReadLock())
          retval = Equals(context.GetData(Constant), Value);
      }))
        if (myLocks.TryAcquireReadLock(myReadLockTimeout))
          try {
            retval = Equals(context.GetData(Constant), Value);
          }
          finally {
            myLocks.ReleaseReadLock();
          }
      return retval;
    }

    IIsAvailableOptimizedGroup IIsAvailableOptimization.CreateEmptyGroup() {
      return new OptimizedGroup(Constant, myLocks);
    }

    private class OptimizedGroup : IIsAvailableOptimizedGroup {
      [NotNull] private readonly DataConstant<TDataConstant> myConstant;
      [CanBeNull] private readonly IShellLocks myLocks;
      [NotNull] private readonly OneToListMap<TDataConstant, object> myMapValueToItems = new OneToListMap<TDataConstant, object>();
      private SpinWaitLock myLock;

      public OptimizedGroup([NotNull] DataConstant<TDataConstant> constant, [CanBeNull] IShellLocks locks) {
        if (constant == null) throw new ArgumentNullException("constant");

        myConstant = constant;
        myLocks = locks;
      }

      bool IIsAvailableOptimizedGroup.TryAddItem(Lifetime lifetime, object item, IIsAvailable availGeneric) {
        var avail = availGeneric as IsAvailableByDataConstant<TDataConstant>;
        // Constants are matched by reference, so checks on equal but distinct constant objects
        // cannot share a group.
        if (avail == null || !ReferenceEquals(avail.Constant, myConstant)) return false;
        myLock.Enter();
        try {
          // The item is filed under its expected value for the given lifetime.
          myMapValueToItems.Add(lifetime, avail.Value, item);
        }
        finally {
          myLock.Exit();
        }
        return true;
      }

      void IIsAvailableOptimizedGroup.EvaluateItems(IList items, IDataContext context) {
        if (context.IsEmpty) return;

        TDataConstant value = null;
        if (myLocks == null)
          value = context.GetData(myConstant);
        else {
          if (!myLocks.ReentrancyGuard.TryExecute("AccessDataContext", () => {
            myLocks.AcquireReadLock();
            try {
              value = context.GetData(myConstant);
            }
            finally {
              myLocks.ReleaseReadLock();
            }
          }))
            if (myLocks.TryAcquireReadLock(myReadLockTimeout))
              try {
                value = context.GetData(myConstant);
              }
              finally {
                myLocks.ReleaseReadLock();
              }
        }
        // A null read, whether from missing data or a failed lock acquire, contributes no items.
        // Example: A and B are filed under X and C under Y; a context holding X adds only A and B.
        if (value == null) return;
        myLock.Enter();
        try {
          var set = myMapValueToItems[value];
          foreach (var item in set)
            items.Add(item);
        }
        finally {
          myLock.Exit();
        }
      }

      IEnumerable<object> IIsAvailableOptimizedGroup.Items {
        get { return myMapValueToItems.Values; }
      }
    }
  }
}
