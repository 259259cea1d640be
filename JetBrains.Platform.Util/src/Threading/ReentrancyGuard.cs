/*
 * Serializes "reentrant-safe" actions per thread. ReentrancyGuard.Current gives each thread its
 * own guard, bound to that thread's JetDispatcher, and Execute runs an action at once only when no
 * other guarded action is running. Actions that cannot run yet go into a locked queue and are
 * drained one at a time on the dispatcher whenever the execution stack reports it is not
 * executing. The execution stack alternates execution and lifting entries, so AllowNestedExecution
 * can reopen the guard inside a long-running action. NoReentrancySynchronizationContext routes
 * Post and Send through the dispatcher and turns short waits into a direct Win32 poll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Threading
{
  /// <summary>
  /// Instances come only from Current, one per thread. The queue is the only part guarded by a
  /// lock, since Queue may be called from any thread; the other entry points check the dispatcher
  /// thread first.
  /// </summary>
  public class ReentrancyGuard
  {
    #region NoReentrancySynchronizationContext
    // Synchronization context which prevents reentrancy for operations which are performed through standard
    // synchronization contexts rather than the dispatcher.
    // It does not suppress reentrancy for modal dialogs.
    public sealed class NoReentrancySynchronizationContext: SynchronizationContext
    {
      /// <summary>
      /// Dispatcher that receives every Post and Send; fixed at construction.
      /// </summary>
      private readonly JetDispatcher myDispatcher;

      public NoReentrancySynchronizationContext(): this(JetDispatcher.CurrentDispatcher)
      {
      }

      public NoReentrancySynchronizationContext([NotNull] JetDispatcher dispatcher)
      {
        if (dispatcher == null)
          throw new ArgumentNullException("dispatcher");

        myDispatcher = dispatcher;
        // Makes the runtime route waits on this context through the Wait override below; without
        // it Wait would not be called.
        SetWaitNotificationRequired();
      }

      /// <summary>
      /// Creates the scope in which the new synchronization context is used.
      /// </summary>
      /// <returns>The scope.</returns>
      [NotNull]
      public static IDisposable Push()
      {
        // With the option off, which is its static default, a real context is installed; with it
        // on, the returned scope does nothing and the current context stays.
        if (OptionDontSuppressPumping)
          return Disposable.Empty;

        // Shared by both delegates, so the closing delegate restores exactly the context that was
        // current when this scope opened; nested Push scopes unwind correctly when disposed in
        // reverse order.
        SynchronizationContext outercontext = null;

        return Disposable.CreateBracket(
          delegate()
          {
            outercontext = SynchronizationContext.Current;
            // The parameterless constructor binds the new context to the calling thread's current
            // dispatcher.
            SetSynchronizationContext(new NoReentrancySynchronizationContext());
          },
          delegate
          {
            SetSynchronizationContext(outercontext);
          });
      }

      public override SynchronizationContext CreateCopy()
      {
        // A copy is a separate context object on the same dispatcher.
        return new NoReentrancySynchronizationContext(myDispatcher);
      }

      public override void Post(SendOrPostCallback d, object state)
      {
        // Asynchronous post: the callback is queued on the dispatcher and runs later on its
        // thread.
        myDispatcher.BeginInvoke("NoReentrancySynchronizationContext.Post", () => d(state));
      }

      public override void Send(SendOrPostCallback d, object state)
      {
        // Send uses the dispatcher's Invoke rather than BeginInvoke, keeping the synchronous
        // meaning of Send.
        myDispatcher.Invoke("NoReentrancySynchronizationContext.Send", () => d(state));
      }

      /// <summary>
      /// SetLastError lets the Win32Exception below read the failure code recorded by this call.
      /// </summary>
      [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "WaitForMultipleObjectsEx")]
      private static extern int WaitForMultipleObjectsEx(int nCount, [In] IntPtr[] pHandles, bool bWaitAll, int dwMilliseconds, bool bAlertable);

      public override int Wait(IntPtr[] waitHandles, bool waitAll, int millisecondsTimeout)
      {
        // Infinite (-1), other negative and longer timeouts go to the base helper; only 0 and 1 ms
        // take the direct path.
        if (millisecondsTimeout < 0 || millisecondsTimeout > 1)
          return SynchronizationContext.WaitHelper(waitHandles, waitAll, millisecondsTimeout);

        // A 1 ms wait becomes a pure poll: Wait(handles, false, 1) checks the handles once and
        // returns at once.
        if (millisecondsTimeout == 1)
          millisecondsTimeout = 0;

        // Non-alertable call; the signaled index or timeout code is returned as is.
        int result = WaitForMultipleObjectsEx(waitHandles.Length, waitHandles, waitAll, millisecondsTimeout, false);

        // -1 is the Win32 failure value; the parameterless Win32Exception picks up the last error
        // recorded by the call.
        if (result == -1)
          throw new Win32Exception();

        return result;
      }
    }
    #endregion

    #region ExecutionStack, StackEvents
    // Execution stack with events for 'easy' adding and removing.
    private class ExecutionStack
    {
      #region StackEventsLite
      // This class now is a very thin shell around the stack which exposes only the visible-from-the-task interface.
      [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures", Justification = "Which one is more readable: 'ExecutionStack.StackEvents<ReentrancyGuard.NamedActionAdapter>.TryGetLast' or 'ReentrancyGuard.ExecutionStack.StackEvents<ReentrancyGuard.NamedActionAdapter>.TryGetLast'. Doesn't READ anymore")]
      private class StackEventsLite<TValue>: IEnumerable<TValue> where TValue: class
      {
        /// <summary>
        /// Its top entry is what TryGetLast, and through it CurrentActionName, reports.
        /// </summary>
        [NotNull]
        private readonly Stack<TValue> myStorage = new Stack<TValue>();

        public int Count
        {
          get
          {
            return myStorage.Count;
          }
        }

        /// <summary>
        /// Runs after every successful Add and Remove; ExecutionStack replaces it to recompute its
        /// state. The no-op default lets it be called without a null check.
        /// </summary>
        [NotNull]
        public Action AddRemove = delegate
        {
        };

        public void Add([NotNull] TValue item)
        {
          if (item == null)
            throw new ArgumentNullException("item");

          // The item is pushed before the callback runs, so the callback sees the new count and
          // top.
          myStorage.Push(item);

          // Callback failures are logged and swallowed, so a faulty listener cannot undo the push.
          try
          {
            AddRemove();
          }
          catch (Exception exAddRemove)
          {
            Logger.LogException(exAddRemove);
          }
        }

        [NotNull]
        public IDisposable PushAdd([NotNull] TValue item)
        {
          if (item == null)
            throw new ArgumentNullException("item");

          // Adds when opened and removes when disposed, so a using block keeps the stack balanced
          // even if its body throws.
          return Disposable.CreateBracket(
            delegate()
            {
              Add(item);
            },

            delegate()
            {
              Remove(item);
            });
        }

        public void Remove([NotNull] TValue item)
        {
          if (item == null)
            throw new ArgumentNullException("item");
        
          // Removal is strictly last-in-first-out: the top entry must be the same object as item.
          if (myStorage.Count == 0)
            throw new InvalidOperationException("Cannot remove from the storage, the storage is empty.");

          TValue itemPopped = myStorage.Pop();

          // Comparison is by reference, so callers must pass the very instance they pushed;
          // Execute and AllowNestedExecution reuse their name argument for this. The top entry is
          // already popped when this throws.
          if (!ReferenceEquals(itemPopped, item))
            throw new InvalidOperationException("Cannot remove the action " + StringUtil.QuoteIfNeeded(item.ToString()) + " from the storage, because " + StringUtil.QuoteIfNeeded(itemPopped.ToString()) + " is on top of the stack instead. " + this);

          try
          {
            AddRemove();
          }
          catch (Exception exAddRemove)
          {
            Logger.LogException(exAddRemove);
          }
        }

        [CanBeNull]
        public TValue TryGetLast()
        {
          // Returns null on an empty stack, which makes CurrentActionName null when nothing runs.
          if (myStorage.Count <= 0)
            return null;

          return myStorage.Peek();
        }

        // Implementation.
        public IEnumerator<TValue> GetEnumerator()
        {
          // Stack enumeration starts at the top, newest entry first.
          return myStorage.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
          return GetEnumerator();
        }
      }
      #endregion

      /// <summary>
      /// Mirrors the top stack entry; set only from the AddRemove callback.
      /// </summary>
      [CanBeNull]
      private string myCurrentActionName;
      private bool myIsExecuting;
      /// <summary>
      /// Entries alternate by depth: the 1st, 3rd, ... from the bottom are executions, the 2nd,
      /// 4th, ... are liftings. For example Exec A, Lift B, Exec C gives count 3 with C executing.
      /// </summary>
      [NotNull] private readonly StackEventsLite<string> myStack = new StackEventsLite<string>();

      public ExecutionStack()
      {
        myStack.AddRemove = delegate
        {
          // Parity decides the state: count 1 or 3 means an execution is on top; 0 or 2 means
          // nothing runs or the top action was lifted.
          IsExecuting = myStack.Count % 2 != 0;

          // The top entry is used whether it is an execution or a lifting, so during a lifting
          // this is the lifting's name while IsExecuting is false.
          CurrentActionName = myStack.TryGetLast();
        };
      }

      [CanBeNull]
      public string CurrentActionName
      {
        get
        {
          return myCurrentActionName;
        }
        private set
        {
          string oldValue = myCurrentActionName;
          myCurrentActionName = value;

          if (OptionTrace)
            Logger.LogMessage("[ReentrancyGuard] CurrentActionName: {0} -> {1}.", StringUtil.QuoteIfNeeded(oldValue), StringUtil.QuoteIfNeeded(value));
        }
      }

      [NotNull]
      public bool IsExecuting
      {
        get
        {
          return myIsExecuting;
        }
        private set
        {
          bool oldValue = myIsExecuting;
          myIsExecuting = value;

          if (OptionTrace)
            Logger.LogMessage("[ReentrancyGuard] IsExecuting: {0} -> {1}.", oldValue, value);

          // Fires on every assignment of false, not only on a change: after the stack returns to
          // 0, after a lifting is pushed, and after an execution inside a lifting ends.
          if (!value)
          {
            // Listener failures are logged, so the state change itself always completes.
            try
            {
              IsExecutingFalling();
            }
            catch (Exception exIsExecutingFalling)
            {
              Logger.LogException(exIsExecutingFalling);
            }
          }
        }
      }

      /// <summary>
      /// ReentrancyGuard sets this to schedule queued actions whenever the guard becomes free.
      /// </summary>
      public Action IsExecutingFalling = () => { };

      [NotNull]
      public void PopExecution([NotNull] string name)
      {
        // The name must be the same instance passed to PushExecution; see StackEventsLite.Remove.
        myStack.Remove(name);
      }

      [NotNull]
      public void PushExecution([NotNull] string name)
      {
        if (StringUtil.IsEmpty(name))
          throw new ArgumentNullException("name");

        // Only one execution may sit above the last lifting: pushing needs an even count, which
        // keeps executions and liftings alternating.
        if (IsExecuting)
          throw new InvalidOperationException("Cannot push an execution item " + StringUtil.QuoteIfNeeded(name) + " on the execution stack: already executing " + StringUtil.QuoteIfNeeded(myStack.TryGetLast()) + ". " + this);

        myStack.Add(name);
      }

      [NotNull]
      public IDisposable PushLifting([NotNull] string name)
      {
        if (StringUtil.IsEmpty(name))
          throw new ArgumentNullException("name");

        // A lifting needs an execution on top (odd count); the two errors tell an existing lifting
        // (count 2, 4, ...) apart from an empty stack.
        if (!IsExecuting)
        {
          if (myStack.Count > 0)
            throw new InvalidOperationException("Cannot lift the reentrancy constraint for " + StringUtil.QuoteIfNeeded(name) + ": already lifted by " + StringUtil.QuoteIfNeeded(myStack.TryGetLast()) + ". " + this);

          throw new InvalidOperationException("Cannot lift the reentrancy constraint for " + StringUtil.QuoteIfNeeded(name) + ": there is no reentrancy constraint because there are no reentrant-safe actions being executed.");
        }

        // Returned as a scope, so the lifting entry is popped when the caller's using block ends.
        return myStack.PushAdd(name);
      }

      public override string ToString()
      {
        return "ReentrancyGuard.ExecutionStack(" + myStack.Select((item, index) => (index % 2 == 0 ? "Exec:" : "Lift:") + StringUtil.QuoteIfNeeded(item)).AggregateString(", ") + ")";
      }
    }
    #endregion

    #region QueuedAction
    // Copyable struct.
    [StructLayout(LayoutKind.Auto)]
    private struct QueuedAction
    {
      [NotNull]
      public readonly Action Action;

      [NotNull]
      public readonly string Name;

      /// <summary>
      /// Both parts are required, so every queued entry can be executed and named in traces.
      /// </summary>
      public QueuedAction([NotNull] string name, [NotNull] Action action)
      {
        if (StringUtil.IsEmpty(name))
          throw new ArgumentNullException("name");

        if (action == null)
          throw new ArgumentNullException("action");

        Name = name;
        Action = action;
      }

      /// <summary>
      /// Equality does not make sense.
      /// </summary>
      public override bool Equals(object obj)
      {
        // Always false, even for the same instance or a copy of it, so queued entries never
        // compare equal.
        return false;
      }

      public override int GetHashCode()
      {
        return base.GetHashCode();
      }

      public override string ToString()
      {
        return StringUtil.FormatQuoted("ReentrancyGuard.QueuedAction({0})", Name);
      }
    }
    #endregion

    #region InterlockedQueue
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Not in global namespace.")]
    private class InterlockedQueue
    {
      // Synchronization.
      private readonly Queue<QueuedAction> myStorage = new Queue<QueuedAction>();
      /// <summary>
      /// Guards every access to myStorage, since Queue may enqueue from any thread while the
      /// dispatcher dequeues.
      /// </summary>
      private JetBrains.Util.Concurrency.SpinWaitLock myLock;

      public int Count
      {
        get
        {
          myLock.Enter();
          try
          {
            return myStorage.Count;
          }
          finally
          {
            myLock.Exit();
          }
        }
      }

      public bool IsEmpty
      {
        get
        {
          myLock.Enter();
          try
          {
            return myStorage.Count == 0;
          }
          finally
          {
            myLock.Exit();
          }
        }
      }

      public void Enqueue(QueuedAction item)
      {
        int count;

        // Only the enqueue and the count read happen under the lock; logging runs after release.
        myLock.Enter();
        try
        {
          // Queue.
          myStorage.Enqueue(item);

          // For debugging.
          count = myStorage.Count;
        }
        finally
        {
          myLock.Exit();
        }

        if (OptionTrace)
          Logger.LogMessage("[ReentrancyGuard] Queued action {0} on thread {1} +1: {2}.", item.Name, StringUtil.ToThreadString(Thread.CurrentThread), count);
      }

      /// <summary>
      /// Removes at most one action; returns false without calling the visitor when the queue is
      /// empty.
      /// </summary>
      public bool TryDequeue(Action<QueuedAction> funcVisitor)
      {
        QueuedAction dequeued;
        int count;

        myLock.Enter();
        try
        {
          if (myStorage.Count == 0)
            return false;

          // Dequeue.
          dequeued = myStorage.Dequeue();

          // For debugging.
          count = myStorage.Count;
        }
        finally
        {
          myLock.Exit();
        }

        if (OptionTrace)
          Logger.LogMessage("[ReentrancyGuard] Queued action {0} on thread {1} +1: {2}.", dequeued.Name, StringUtil.ToThreadString(Thread.CurrentThread), count);

        // The visitor runs after the lock is released, so the action it executes does not hold the
        // lock and can enqueue further actions.
        funcVisitor(dequeued);

        return true;
      }

      internal IList<string> GetQueuedActionNames()
      {
        myLock.Enter();
        try
        {
          // Copies the names into a new list under the lock, a snapshot that later queue changes
          // do not affect.
          return myStorage.Select(action => action.Name).ToList();
        }
        finally
        {
          myLock.Exit();
        }
      }
    }
    #endregion

    private static readonly Statistics Statistics = Statistics.Allocate("Shell.ReentrancyGuard");

    /// <summary>
    /// Number of actions PumpQueue runs when called with a limit of 0.
    /// </summary>
    private static readonly int myDefaultExternalDriverExecutionLimit = 256;

    /// <summary>
    /// Records which guarded actions and liftings are in progress on this guard's thread.
    /// </summary>
    [NotNull] private readonly ExecutionStack myExecutionStack = new ExecutionStack();
    /// <summary>
    /// Pending actions; the state shared with other threads.
    /// </summary>
    [NotNull] private readonly InterlockedQueue myQueueActions = new InterlockedQueue();

    /// <summary>
    /// Static switch read by NoReentrancySynchronizationContext.Push.
    /// </summary>
    internal static readonly bool OptionDontSuppressPumping = false;

    internal static readonly bool OptionTrace = false;

    private readonly JetDispatcher myDispatcher;

    /// <summary>
    /// Set when ExecutePendingActions is scheduled and cleared when it starts, so repeated falling
    /// notifications add at most one pending dispatcher call.
    /// </summary>
    private bool myIsExecutePendingActionsFromIsExecutingFallingSchedulled;
    /// <summary>
    /// Thread-static, so each thread lazily gets its own guard and Current needs no locking.
    /// </summary>
    [ThreadStatic][CanBeNull] private static ReentrancyGuard myInstance;

    private ReentrancyGuard()
    {
      myDispatcher = JetDispatcher.CurrentDispatcher;

      // Whenever the execution stack reports it is not executing, queued actions get a chance to
      // run.
      myExecutionStack.IsExecutingFalling = delegate
      {
        BeginInvokeExecutePendingActions(true);
      };
    }

    [NotNull]
    public static ReentrancyGuard Current
    {
      get
      {
        // The guard binds to the dispatcher current on the thread that first reads this property,
        // and that thread reuses it afterwards.
        if (myInstance == null)
          myInstance = new ReentrancyGuard();

        return myInstance;
      }
    }

    [NotNull]
    public bool CanExecuteNow
    {
      get
      {
        // True when the stack is empty and also inside a lifted section, so nested guarded actions
        // may run there.
        return !myExecutionStack.IsExecuting;
      }
    }

    [CanBeNull]
    public string CurrentActionName
    {
      get
      {
        // Null when the stack is empty; during a lifting it is the lifting's name.
        return myExecutionStack.CurrentActionName;
      }
    }

    [NotNull]
    public JetDispatcher Dispatcher
    {
      get
      {
        return myDispatcher;
      }
    }

    public bool IsEmpty
    {
      get
      {
        return myQueueActions.IsEmpty;
      }
    }

    [NotNull]
    public bool IsExecuting
    {
      get
      {
        return myExecutionStack.IsExecuting;
      }
    }

    // Allows the nested execution of a long-running method at a lower level.
    public void AllowNestedExecution([NotNull] string name, [NotNull] Action action)
    {
      if (StringUtil.IsEmpty(name))
        throw new ArgumentNullException("name");

      if (action == null)
        throw new ArgumentNullException("action");

      Dispatcher.AssertAccess(); // Actions must be consistent.

      // Lifting is allowed only directly inside an Execute; when a lifting is already on top (name
      // set but not executing), lifting again is refused.
      if (!IsExecuting)
      {
        if (CurrentActionName != null)
          throw new InvalidOperationException(StringUtil.FormatQuoted("Cannot lift the reentrancy constraint because it has already been lifted for {0}.", StringUtil.QuoteIfNeeded(CurrentActionName)));

        throw new InvalidOperationException("Cannot lift the reentrancy constraint because there is no reentrant-safe action currently executing.");
      }

      // Exceptions from the action, and a stack mismatch when the lifting is popped, are logged
      // and swallowed; the argument and state checks above still throw.
      try
      {
        // While the lifting is on top, CanExecuteNow is true, so Execute calls and queued actions
        // scheduled through IsExecutingFalling can run inside action.
        using (myExecutionStack.PushLifting(name))
          action();
      }
      catch (Exception exAction)
      {
        Logger.LogException(exAction);
      }
    }

    public void AssertGuarded()
    {
      myDispatcher.AssertAccess(); // Actions must be consistent.

      // Fails both outside any Execute and inside a lifted section, since IsExecuting is false in
      // both.
      if (!IsExecuting)
      {
        var exIllegal = new InvalidOperationException("The execution context must be guarded from reentrancy in order to execute this action.");

        throw exIllegal;
      }
    }

    public void Execute([NotNull] string name, [NotNull] [InstantHandle] Action action)
    {
      if (StringUtil.IsEmpty(name))
        throw new ArgumentNullException("name");

      if (action == null)
        throw new ArgumentNullException("action");

      // Thread and busy checks run outside the try, so these failures reach the caller instead of
      // being logged.
      AssertCanExecute(name);

      try
      {
        // The matching pop in finally restores the previous parity even when the action throws.
        myExecutionStack.PushExecution(name);

        try
        {
          action();
        }
        finally
        {
          // Popping back to an even count raises IsExecutingFalling, which schedules any queued
          // actions.
          myExecutionStack.PopExecution(name);
        }
      }
      catch (Exception ex)
      {
        // Failures of the action and of the stack bookkeeping are logged, not rethrown, so the
        // caller cannot tell success from failure here.
        Logger.LogException(ex);
      }
    }

    public bool ExecuteOrQueue([NotNull] string name, [NotNull] Action action)
    {
      if (StringUtil.IsEmpty(name))
        throw new ArgumentNullException("name");

      if (action == null)
        throw new ArgumentNullException("action");

      // On the dispatcher thread the action runs now if the guard is free; otherwise it is only
      // enqueued, without scheduling, because the end of the running action raises
      // IsExecutingFalling, which schedules the queue.
      if (myDispatcher.CheckAccess())
      {
        if (CanExecuteNow)
        {
          Execute(name, action);
          return true;
        }

        Dispatcher.AssertAsyncBehaviorSupported();

        // Queue.
        myQueueActions.Enqueue(new QueuedAction(name, action));
        return false;
      }

      // From another thread the action is always queued and scheduling is started; false means
      // deferred, not failed.
      Queue(name, action);
      return false;
    }

    public int PumpQueue(int limit)
    {
      if (limit < 0)
        throw new ArgumentOutOfRangeException("limit", limit, "The limit must be noonegative.");

      // The pseudo-name appears only in the error text; this checks the thread and that no guarded
      // action is running.
      AssertCanExecute("<PumpExecutionQueue>");

      // 0 selects the default: PumpQueue(0) runs up to 256 actions.
      if (limit == 0)
        limit = myDefaultExternalDriverExecutionLimit;

      // Each pass dequeues and executes one action; with 3 queued actions and limit 10, the fourth
      // pass finds the queue empty and returns 3.
      for (int a = 0; a < limit; a++)
      {
        // Execution can be disrupted if quit, for example. The logical thing to do will be stopping the queue pumping.
        if (!CanExecuteNow)
          throw new InvalidOperationException("Reentrant-safe execution was suddenly suppressed while pumping the queue.");

        // Each Execute ends with IsExecutingFalling, which may also schedule ExecutePendingActions
        // for the remaining items.
        if (!myQueueActions.TryDequeue(action => Execute(action.Name, action.Action)))
        {
          return a;
        }
      }

      // Stopping by count means more actions may still be queued.
      return limit;
    }

    public void Queue([NotNull] string name, [NotNull] Action action)
    {
      if (StringUtil.IsEmpty(name))
        throw new ArgumentNullException("name");

      if (action == null)
        throw new ArgumentNullException("action");

      // Unlike ExecuteOrQueue on the dispatcher thread, this always starts scheduling, passing
      // false so the pending flag does not suppress it.
      Dispatcher.AssertAsyncBehaviorSupported();

      // Enqueue.
      myQueueActions.Enqueue(new QueuedAction(name, action));

      // Kick the mechanism that ensures that the actions are pumped regularly.
      BeginInvokeExecutePendingActions(false);
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Would prefer to offer the visitor to handle each specific exception but it is unclear how to do it.")]
    public bool TryExecute(string name, [InstantHandle][NotNull] Action action)
    {
      // Never throws for the wrong thread or a busy guard; it returns false instead and traces the
      // reason when tracing is on.
      if (!myDispatcher.CheckAccess())
      {
        if (OptionTrace)
          Logger.LogMessage(StringUtil.FormatQuoted("[ReentrancyGuard] TryExecute refused to execute the action {0}: wrong thread {1}, expected {2}.", name, StringUtil.ToThreadString(Thread.CurrentThread), StringUtil.ToThreadString(myDispatcher.Thread)));

        return false;
      }

      if (!CanExecuteNow)
      {
        if (OptionTrace)
          Logger.LogMessage(StringUtil.FormatQuoted("[ReentrancyGuard] TryExecute refused to execute the action {0}: busy executing the action {1}.", name, StringUtil.QuoteIfNeeded(CurrentActionName)));

        return false;
      }

      // True means the action was run, even if it threw, since Execute logs and swallows failures.
      Execute(name, action);
      return true;
    }

    private void AddExceptionData(Exception ex)
    {
    }

    private void AssertCanExecute([NotNull] string name)
    {
      myDispatcher.AssertAccess();

      if (!CanExecuteNow)
      {
        if (IsExecuting)
          throw new InvalidOperationException(StringUtil.FormatQuoted("Reentrant-safe execution of the action {0} cannot be started at this moment. Busy executing the action {1}.", name, StringUtil.QuoteIfNeeded(CurrentActionName)));

        throw new InvalidOperationException(StringUtil.FormatQuoted("Reentrant-safe execution of the action {0} cannot be started at this moment. Just because.", name));
      }
    }

    private void BeginInvokeExecutePendingActions(bool isCalledFromIsExecutingFalling)
    {
      // Nothing to schedule when the queue is empty; the flag is left as it is.
      if (myQueueActions.IsEmpty)
        return;

      // Called from IsExecutingFalling, i.e. after the execution has stopped.
      if (isCalledFromIsExecutingFalling)
      {
        // Only falling notifications are deduplicated; a call from Queue schedules again even when
        // a run is already pending.
        if (myIsExecutePendingActionsFromIsExecutingFallingSchedulled)
          return;
      }

      myIsExecutePendingActionsFromIsExecutingFallingSchedulled = true;

      // Normally the drain is posted to the dispatcher and runs on a later dispatcher turn.
      if (!myDispatcher.IsAsyncBehaviorProhibited)
      {
        // The default case.
        myDispatcher.BeginInvoke("ReentrancyGuard.ExecutePendingActions", ExecutePendingActions);
        return;
      }

      // Async behavior is prohibited: execute synchronously on the owning thread.
      if (!myDispatcher.CheckAccess())
        throw new InvalidOperationException("The owning dispatcher does not allow asynchronous execution, and the thread is wrong.");

      // With async behaviour prohibited, the drain runs right now, which requires the dispatcher
      // thread.
      ExecutePendingActions();
    }

    // Invoked by ExecutingFalling.
    private void BeginInvokeExecutePendingActions_FromIsExecutingFalling()
    {
      // Passes true, so the pending flag applies.
      BeginInvokeExecutePendingActions(true);
    }

    private void ExecutePendingActions()
    {
      myDispatcher.AssertAccess();

      // Cleared first, so the falling notification from the action executed below can schedule the
      // next drain.
      myIsExecutePendingActionsFromIsExecutingFallingSchedulled = false;

      if (myQueueActions.IsEmpty)
        return;

      // If a guarded action is running, nothing runs now; its end raises IsExecutingFalling, which
      // schedules again.
      if (!CanExecuteNow)
        return;

      // Runs at most one action per call, and its completion schedules the next, so three queued
      // actions take three dispatcher turns.
      myQueueActions.TryDequeue(action => Execute(action.Name, action.Action));
    }
  }
}
