using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.Util.Concurrency
{
  /// <summary>
  /// Implements the pattern where asynchronous events are to be dispatched
  /// when component is safe and the dedicated procedure is triggered at exit
  /// when the competent recognizes he has unguarded components in the call stack.<para/>
  /// Key feature is to allow user code to repeatedly execute synchronous code,
  /// while <see cref="ReentrancyGuard.ExecuteOrQueue"/> merges callbacks in an attempt
  /// to execute user code only once.
  /// </summary>
  /// <remarks>
  /// Another name for this class could be <c>ResyncSequenceWatchdog</c>.
  /// </remarks>
  public class UnguardedCallbackMerger
  {
    /// <param name="lifetime">Lifetime of <see cref="UnguardedCallbackMerger"/> instance.</param>
    /// <param name="guard">The name of used reentrancy guard. Components obtain it via <see cref="UnguardedCallbackMerger.ReentrancyGuard"/>.</param>
    /// <param name="flags">Behavior flags to be used for this instance.</param>
    [Guard(Rgc.Invariant)]
    public UnguardedCallbackMerger([NotNull] Lifetime lifetime, [NotNull] ReentrancyGuard guard, BehaviorFlags flags)
    {
      // ReSharper disable ExceptionNotDocumented
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (guard == null) throw new ArgumentNullException("guard");
      // ReSharper restore ExceptionNotDocumented

      myLifetime = lifetime;
      ReentrancyGuard = guard;
      myFlags = flags;
    }

    /// <summary><c>true</c> is we're expecting an out-of-scope unguarded callback.</summary>
    [Guard(Rgc.Invariant)]
    public bool IsExpectingUnguardedCallback
    {
      get { return myActiveExpectations != 0; }
    }

    /// <summary>
    /// If <see cref="IsExpectingUnguardedCallback"/> is <c>true</c>, calls <paramref name="F"/> otherwise
    /// queues <paramref name="F"/> via <see cref="ReentrancyGuard.ExecuteOrQueue"/>. If <see cref="BehaviorFlags.DropPendingLeftovers"/>
    /// is set, only the last pending operation gets executed, otherwise all of them are.
    /// </summary>
    [Guard(Rgc.Special)]
    [Obsolete("Use overload with lifetime.")]
    public void ExecuteOrQueueOrMerge([Localizable(false)][NotNull] string name, [NotNull] Action F)
    {
      // ReSharper disable ExceptionNotDocumented
      if (name == null) throw new ArgumentNullException("name");
      if (F == null) throw new ArgumentNullException("F");
      // ReSharper restore ExceptionNotDocumented

      // you should know what you're doing
      if (IsExpectingUnguardedCallback)
      {
        // Unguarded callbacks run immediately and not queued, so the caller must already hold the
        // guard. Exceptions from F are logged rather than propagated.
        ReentrancyGuard.AssertGuarded();
        Logger.Catch(F);
        return;
      }
    
      // The queuing path requires the guard dispatcher's thread.
      ReentrancyGuard.Dispatcher.AssertAccess();

      // DropPendingLeftovers uses the lifetime-scoped extension overload, so only the last pending
      // operation is executed.
      bool executed;
      if ((myFlags & BehaviorFlags.DropPendingLeftovers) != 0)
        executed = ReentrancyGuardEx.ExecuteOrQueue(ReentrancyGuard, myLifetime, name, F);
      else
        executed = ReentrancyGuard.ExecuteOrQueue(name, F);
      LogIfPending(name, executed);
    }

    private void LogIfPending([NotNull] string name, bool executed)
    {
      if (!executed && (myFlags & BehaviorFlags.LogWhenPending) != 0)
        Logger.LogMessage("UnguardedCallbackMerger: \"{0}\" is pending in the queue.", name);
    }

    /// <summary>
    /// If <see cref="IsExpectingUnguardedCallback"/> is <c>true</c>, calls <paramref name="F"/> otherwise
    /// queues <paramref name="F"/> via <see cref="ReentrancyGuard.ExecuteOrQueue"/>. If <see cref="BehaviorFlags.DropPendingLeftovers"/>
    /// is set, only the last pending operation gets executed, otherwise all of them are.
    /// </summary>
    [Guard(Rgc.Special)]
    public bool ExecuteOrQueueOrMerge(Lifetime lifetimeQueue, [Localizable(false)][NotNull] string name, [NotNull] Action F)
    {
      // ReSharper disable ExceptionNotDocumented
      if (name == null) throw new ArgumentNullException("name");
      if (F == null) throw new ArgumentNullException("F");
      // ReSharper restore ExceptionNotDocumented

      // you should know what you're doing
      if (IsExpectingUnguardedCallback)
      {
        ReentrancyGuard.AssertGuarded();
        Logger.Catch(F);
        return true;
      }
    
      ReentrancyGuard.Dispatcher.AssertAccess();

      if ((myFlags & BehaviorFlags.DropPendingLeftovers) != 0)
      {
        // The intersection ends when either lifetime ends. The queued action terminates it before
        // running F, so each queued action cleans up its own intersection.
        LifetimeDefinition def = Lifetimes.CreateIntersection2(myLifetime, lifetimeQueue);
        var executedDropping = ReentrancyGuardEx.ExecuteOrQueue(ReentrancyGuard, def.Lifetime, name, () => {def.Terminate(); F();});
        LogIfPending(name, executedDropping);
        return executedDropping;
      }
      // Without the drop flag, the queued action is bound only to lifetimeQueue, not to this
      // merger's lifetime.
      var executed = ReentrancyGuardEx.ExecuteOrQueue(ReentrancyGuard, lifetimeQueue, name, F);
      LogIfPending(name, executed);
      return executed;
    }

    /// <summary>
    /// Calls the business logic procedure <paramref name="FNested"/> and arranges external component
    /// behind the scenes to expect a callback from some unguarded out-of-thread-barrier async operation.
    /// </summary>
    /// <param name="FNested">The business logic to prepare and start an async operation.</param>
    /// <remarks>
    /// Example for this method is cube server, calling <c>'cli.Select(...).AsGenericCollection()'</c> which returns an enumerator,
    /// all these calls are synchronous yet guarded, and after that, some callback may come once user's code has exited the guarded zone.
    /// </remarks>
    [Guard(Rgc.Guarded)]
    public void ExpectUnguardedCallback([NotNull] Action FNested)
    {
      // ReSharper disable ExceptionNotDocumented
      if (FNested == null) throw new ArgumentNullException("FNested");
      // ReSharper restore ExceptionNotDocumented
      ReentrancyGuard.AssertGuarded();

      // Nesting is rejected unless AllowNestedExpectations is set, because an inner expectation
      // would otherwise end the outer one early.
      if ((myFlags & BehaviorFlags.AllowNestedExpectations) == 0 && myActiveExpectations != 0)
      {
        // ReSharper disable ExceptionNotDocumented
        throw new InvalidOperationException(string.Format("We're already expecting a callback, nested expectations not allowed."));
        // ReSharper restore ExceptionNotDocumented
      }

      // The counter is always decremented in finally, so an exception in FNested does not leave
      // the merger expecting callbacks forever.
      myActiveExpectations++;
      try
      {
        FNested();
      }
      finally
      {
        --myActiveExpectations;
        // Going below zero is clamped and logged instead of thrown.
        if (myActiveExpectations < 0)
        {
          myActiveExpectations = 0;
          Logger.LogError("Active expectations gone below zero.");
        }
      }
    }

    #region Implementation

    /// <summary>
    /// ExecutePendingLeftovers and ProhibitNestedExpectations are both zero, so they are defaults
    /// that cannot be tested as bits.
    /// </summary>
    [Flags]
    public enum BehaviorFlags
    {
      /// <summary>
      /// Pending operation(s) are to be executed.
      /// </summary>
      ExecutePendingLeftovers = 0x0,
      /// <summary>
      /// Executes the last operation only.
      /// </summary>
      DropPendingLeftovers = 0x1,
      /// <summary>
      /// Callback expectations can not be nested.
      /// </summary>
      ProhibitNestedExpectations = 0x0,
      /// <summary>
      /// Allows nested expectations, only that no exceptions will be reported for the residual expectation.
      /// </summary>
      AllowNestedExpectations = 0x2,
      /// <summary>
      /// An operation runs at once when the guard is not held, and is queued otherwise; this is what
      /// the guard's ExecuteOrQueue does anyway, so it is a default too.
      /// </summary>
      ExecuteIfNotInRholock = 0x0,
      /// <summary>
      /// An operation that cannot run at once and is left pending in the queue is logged.
      /// </summary>
      LogWhenPending = 0x4,
    }

    public readonly ReentrancyGuard ReentrancyGuard;
    private readonly Lifetime myLifetime;
    private int myActiveExpectations;
    private readonly BehaviorFlags myFlags;
    
    #endregion
  }
}
