/*
 * Gives each thread at most one dispatcher that other threads can post work to, and lets a thread
 * pump Win32 messages while it waits for a condition, a timeout or shutdown. Posted actions are
 * wrapped in Closure objects and put in a per-dispatcher queue under a lock. ProcessQueue drains
 * that queue; it is scheduled on the thread's WPF Dispatcher, or under Mono it is run directly by
 * the pump and wait helpers after an event is signalled. Each closure carries a generation number,
 * so one drain pass runs only work queued before the pass began, and a lifetime, so it can be
 * cancelled before it runs. CreateDispatcherThread builds a background thread that loops in Run
 * until its lifetime ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using SWF = System.Windows.Forms;
using Threads = System.Threading;

namespace JetBrains.Threading
{
  using Threading = System.Windows.Threading;
  public partial class JetDispatcher
  {
    #region constants and fields

    /// <summary>
    /// Created on first use by PreProcessMessage and shared by all threads, so WinForms message
    /// preprocessing can be called from static code.
    /// </summary>
    [CanBeNull]
    private static SWF.Control myControlInstanceForStaticMethods;

    // prevents two instances of JetDispatcher for same thread
    [NotNull]
    private static SpinWaitLock myDispatchersWriterLock = new SpinWaitLock();

    /// <summary>
    /// Copy-on-write map from thread to dispatcher. Readers use it without a lock, and the
    /// constructor replaces the whole reference with an extended copy while the writer lock is
    /// held.
    /// </summary>
    [NotNull]
    private static Dictionary<Thread, JetDispatcher> myDispatchers = new Dictionary<Thread, JetDispatcher>();

    // synchronizes access to the queue and related counters
    [NotNull]
    private readonly Queue<Closure> myPendingInvocationsQueue = new Queue<Closure>();

    /// <summary>
    /// Static, so the enqueue and dequeue steps of every dispatcher are serialized by this one
    /// lock. It is held only for queue and counter updates, never while a closure runs.
    /// </summary>
    [NotNull]
    private static SpinWaitLock myQueueLock = new SpinWaitLock();

    // set to signal the asynchronous thread to terminate
    private bool myDontRun;

    /// <summary>
    /// The WPF Dispatcher of the owning thread. Invoke and BeginInvokeCore use it to run work there
    /// unless the Mono path is active.
    /// </summary>
    [NotNull]
    private Threading.Dispatcher myMarshaller;

    /// <summary>
    /// The thread this dispatcher belongs to; CheckAccess, equality, hashing and ToString all go by
    /// it.
    /// </summary>
    [NotNull]
    public readonly Thread Thread;

    // Timeout between forwarded iterations of the background dispatcher thread.
    private static int RunThreadWaitTimeout = -1;

    /// <summary>
    /// Stamped into each new closure and advanced by ProcessQueue at the start of each drain pass.
    /// It starts at 1, so a pass's generation is never 0, which ProcessQueue uses to mean "not yet
    /// taken".
    /// </summary>
    private volatile uint myGeneration = 1;

    /// <summary>
    /// Counts enqueues since ProcessQueue last took the lock. BeginInvokeCore uses it to decide
    /// whether a new drain pass must be scheduled, and each ProcessQueue iteration resets it to 0.
    /// </summary>
    private int myItemsQueuedSinceLastExecution;

    /// <summary>
    /// ProcessQueue cached as one delegate, so scheduling through the marshaller does not build a
    /// new delegate each time.
    /// </summary>
    [NotNull]
    private readonly Action myDelegateProcessQueue;

    /// <summary>
    /// Mono's WindowsBase dispatcher runs posted operations only inside its own frames, which no Win32
    /// message announces, and throws from its synchronous Invoke; under Mono the pump and the waits run
    /// the queue below themselves, signalled by <see cref="myQueuePosted"/>.
    /// </summary>
    private static readonly bool myRunsQueueWithoutMarshaller = Type.GetType("Mono.Runtime") != null;

    /// <summary>
    /// Auto-reset, so one Set releases one wait in InternalWaitForMessages and then clears itself.
    /// </summary>
    [NotNull]
    private readonly AutoResetEvent myQueuePosted = new AutoResetEvent(false);

    #endregion

    #region .ctor

    /// <summary>
    /// Only reached from CurrentDispatcher while the writer lock is held, which keeps one
    /// dispatcher per thread.
    /// </summary>
    private JetDispatcher()
    {
      Thread = Thread.CurrentThread;
      myDelegateProcessQueue = ProcessQueue;
      Init();
      // Copy, then add, so readers holding the old dictionary never see it change.
      var dictionary = new Dictionary<Thread, JetDispatcher>(myDispatchers) {{Thread, this}};
      // The full fence keeps the writes that fill the new dictionary from being reordered after
      // the reference is published.
      Thread.MemoryBarrier();
      myDispatchers = dictionary;
      Logger.LogMessage("[JetDispatcher] Thread {0} pwned.", StringUtil.ToThreadString(Thread));
    }

    #endregion

    #region interface

    /// <summary>
    /// When set, enqueueing, draining and executing closures write log messages.
    /// </summary>
    public static bool OptionTrace = false;

    [NotNull]
    public static JetDispatcher CurrentDispatcher
    {
      // Double-checked: the lock-free lookup serves the usual case. Only a thread without a
      // dispatcher takes the writer lock, looks again, and then creates one.
      get
      {
        // Optimization: used to avoid Dictionary.TryGetValue while locking
        var existing = FromThread(Thread.CurrentThread);
        if (existing != null)
          return existing;

        myDispatchersWriterLock.Enter();
        try
        {
          return FromThread(Thread.CurrentThread) ?? new JetDispatcher();
        }
        finally
        {
          myDispatchersWriterLock.Exit();
        }
      }
    }

    /// <summary>
    /// When true, BeginInvoke and cross-thread Invoke throw instead of queueing or marshalling.
    /// </summary>
    public bool IsAsyncBehaviorProhibited { get; set; }


    /// <summary>
    /// True once a shutdown action has set the run flag; Run and the Run overloads stop pumping at
    /// that point.
    /// </summary>
    public bool IsShutDown
    {
      get { return myDontRun; }
    }

    [Conditional("NEVER")]
    public static void AssertFreeThreaded() {}

    /// <summary>
    /// Starts a background STA thread, creates its dispatcher on that thread, and returns the
    /// dispatcher once the thread signals. It throws if the signal takes over 16 seconds or
    /// creation failed. When lifetime ends, a shutdown is invoked synchronously on the thread,
    /// which is then joined for up to 30 seconds, throwing on timeout.
    /// </summary>
    [NotNull]
    public static JetDispatcher CreateDispatcherThread([NotNull] Lifetime lifetime, [NotNull] string name)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (name == null)
        throw new ArgumentNullException("name");

      JetDispatcher dispatcher = null;
      Thread backgroundThread;
      using (var evt = new ManualResetEvent(false))
      {
        backgroundThread = new Thread(
          () =>
          {
            // If creation throws, the exception is logged and dispatcher stays null; the caller
            // reports this after the event is set.
            try
            {
              // Creates an instance of the dispatcher with the correct association to the current thread.
              dispatcher = CurrentDispatcher;
            }
            catch (Exception e)
            {
              Logger.LogException(e);
            }

            try
            {
              // Set only after dispatcher was assigned, so the waiting caller sees it. Run then
              // pumps until myDontRun is set.
              evt.Set();
              Run();
            }
            catch (Exception e)
            {
              Logger.LogException(e);
            }
          }) { Name = name, IsBackground = true };
        // Set before Start, because the apartment state cannot be changed once the thread has
        // started.
        backgroundThread.SetApartmentState(ApartmentState.STA);
        backgroundThread.Start();

        if (!evt.WaitOne(TimeSpan.FromSeconds(16d)))
          throw new InvalidOperationException(
            "Timeout expired waiting for the worker thread to wind up.");
      }

      if (dispatcher == null)
        throw new InvalidOperationException(
          "Thread has wound up, but the dispatcher is not available.");

      lifetime.AddAction(() =>
      {
        // Runs on the dispatcher thread and sets the flag there, so the Run loop sees it after its
        // next pump and exits.
        dispatcher.Invoke("ShutdownDispatcher", () => { dispatcher.myDontRun = true; });

        // We don't have to be too harsh here.
        bool joined = backgroundThread.Join(TimeSpan.FromSeconds(30d));
        if (!joined)
          throw new InvalidOperationException(string.Format("Failed to terminate the background dispatcher thread in the time alotted."));
      });

      return dispatcher;
    }

    /// <summary>
    /// Reads the current dictionary reference without locking and returns null when the thread has
    /// no dispatcher.
    /// </summary>
    [CanBeNull]
    public static JetDispatcher FromThread([NotNull] Thread thread)
    {
      if (thread == null)
        throw new ArgumentNullException("thread");
      return myDispatchers.TryGetValue(thread);
    }

    public static int PumpMessagesOnce()
    {
      return InternalPumpMessagesOnce();
    }

    /// <summary>
    /// Pumps messages on the calling thread while condition stays true. Returns true when the
    /// condition falls or the dispatcher shuts down; returns false, or throws, when timeout elapses
    /// first. A condition that is already false returns true without touching the dispatcher.
    /// </summary>
    public static bool Run([NotNull] IProperty<bool> condition, TimeSpan timeout, bool bThrowOnTimeout)
    {
      if (condition == null)
        throw new ArgumentNullException("condition");

      if (!condition.Value)
        return true;

      var dispatcher = CurrentDispatcher;
      // Holds the start time; elapsed time is measured from it.
      var endTime = DateTime.UtcNow;
      // The wait slice is a tenth of timeout clamped to 50..1000 ms: 5 s gives 500 ms, 200 ms
      // gives 50 ms, and 30 s gives 1000 ms.
      var sleepTime = Math.Max(50, Math.Min((int)timeout.TotalMilliseconds / 10, 1000));
      while (!dispatcher.myDontRun && condition.Value)
      {
        InternalPumpMessagesOnce();
        InternalWaitForMessages(sleepTime);
        // Checked only after a full pump and wait, so the timeout can be noticed up to about one
        // wait slice late.
        if (DateTime.UtcNow - endTime >= timeout)
        {
          // Timeout.
          if (bThrowOnTimeout)
            throw new InvalidOperationException(
              StringUtil.FormatQuoted("The timeout {0} has expired while waiting for the {1} flag to fall.", timeout, condition.Id));

          return false;
        }
      }

      // Pumps the remaining the messages.
      InternalPumpMessagesOnce();
      return true;
    }

    /// <summary>
    /// Same loop as the property overload, except the condition is read by invoking the delegate on
    /// every check.
    /// </summary>
    public static bool Run([NotNull] Func<bool> condition, TimeSpan timeout, bool bThrowOnTimeout)
    {
      if (condition == null)
        throw new ArgumentNullException("condition");

      if (!condition.Invoke())
        return true;

      var dispatcher = CurrentDispatcher;
      var endTime = DateTime.UtcNow;
      var sleepTime = Math.Max(50, Math.Min((int)timeout.TotalMilliseconds / 10, 1000));
      while (!dispatcher.myDontRun && condition.Invoke())
      {
        InternalPumpMessagesOnce();
        InternalWaitForMessages(sleepTime);
        if (DateTime.UtcNow - endTime >= timeout)
        {
          // Timeout.
          if (bThrowOnTimeout)
            throw new InvalidOperationException(
              StringUtil.FormatQuoted("The timeout {0} has expired while waiting for the flag to fall.", timeout));

          return false;
        }
      }

      // Pumps the remaining the messages.
      InternalPumpMessagesOnce();
      return true;
    }

    /// <summary>
    /// Pumps while the PropertyBinding.True property holds, until timeout or shutdown, and never
    /// throws on timeout.
    /// </summary>
    public static void Run(TimeSpan timeout)
    {
      Run(PropertyBinding.True, timeout, false);
    }

    /// <summary>
    /// Pumps the calling thread until its dispatcher's myDontRun is set. Between rounds it blocks
    /// with RunThreadWaitTimeout (-1 waits without limit) until a message arrives or, under Mono, a
    /// queue signal.
    /// </summary>
    public static void Run()
    {
      var dispatcher = CurrentDispatcher;
      PumpMessagesOnce();
      while (!dispatcher.myDontRun)
      {
        InternalWaitForMessages(RunThreadWaitTimeout);
        InternalPumpMessagesOnce();
      }

      // Pumps the remaining the messages.
      InternalPumpMessagesOnce();
    }

    public void AssertAccess()
    {
      if (!CheckAccess())
        throw new ThreadAccessException(Thread);
    }

    public void AssertAsyncBehaviorSupported()
    {
      if (IsAsyncBehaviorProhibited)
        throw new InvalidOperationException(
          StringUtil.FormatQuoted("The target dispatcher {0} does not support asynchronous execution or cross-thread marshalling.", ToString()));
    }

    /// <summary>
    /// Queues action for the owning thread under an eternal lifetime, so it cannot be cancelled;
    /// throws when asynchronous behaviour is prohibited.
    /// </summary>
    public void BeginInvoke([NotNull] [Localizable(false)] string name, [NotNull] Action action)
    {
      BeginInvokeCore(new Closure(EternalLifetime.Instance, name, action, this, myGeneration));
    }

    /// <summary>
    /// Terminating lifetime before the closure runs makes it skip the action.
    /// </summary>
    public void BeginInvoke([NotNull] Lifetime lifetime, [NotNull] [Localizable(false)] string name, [NotNull] Action action)
    {
      BeginInvokeCore(new Closure(lifetime, name, action, this, myGeneration));
    }

    /// <summary>
    /// On the owning thread the flag is set at once; from other threads the shutdown is queued
    /// behind work already pending.
    /// </summary>
    public void BeginInvokeShutdown()
    {
      BeginOrInvoke("BeginInvokeShutdown", () => myDontRun = true);
    }

    public void BeginOrInvoke([NotNull] string name, [NotNull] Action action)
    {
      if (string.IsNullOrEmpty(name))
        throw new ArgumentNullException("name");
      if (action == null)
        throw new ArgumentNullException("action");
      // On the owning thread the action runs right away, ahead of anything still in the queue;
      // otherwise it is queued.
      if (CheckAccess())
        new Closure(EternalLifetime.Instance, name, action, this, myGeneration).Execute();
      else
        BeginInvoke(name, action);
    }

    public void BeginOrInvoke([NotNull] Lifetime lifetime, [NotNull, Localizable(false)] string name, [NotNull] Action action)
    {
      if (string.IsNullOrEmpty(name))
        throw new ArgumentNullException("name");
      if (action == null)
        throw new ArgumentNullException("action");
      if (CheckAccess())
        new Closure(lifetime, name, action, this, myGeneration).Execute();
      else
        BeginInvoke(lifetime, name, action);
    }

    public bool CheckAccess()
    {
      return ReferenceEquals(Thread, Thread.CurrentThread);
    }

    /// <summary>
    /// Two dispatchers are equal when they belong to the same thread.
    /// </summary>
    public bool Equals(JetDispatcher jetDispatcher)
    {
      if (jetDispatcher == null)
        return false;
      return Equals(Thread, jetDispatcher.Thread);
    }

    /// <summary>
    /// Runs action on the owning thread and blocks until it has run. Called from another thread,
    /// this requires asynchronous behaviour to be allowed.
    /// </summary>
    public void Invoke([NotNull] string name, [NotNull] Action action)
    {
      if (string.IsNullOrEmpty(name))
        throw new ArgumentNullException("name");
      if (action == null)
        throw new ArgumentNullException("action");
      if (!CheckAccess())
        AssertAsyncBehaviorSupported();
      if (myRunsQueueWithoutMarshaller)
      {
        InvokeThroughQueue(name, action);
        return;
      }
      // Send is the WPF Dispatcher's highest priority. The closure bypasses the queue and its
      // generation ordering, and Execute logs any exception instead of passing it back to the
      // caller.
      myMarshaller.Invoke(Threading.DispatcherPriority.Send, new Action(new Closure(EternalLifetime.Instance, name, action, this, myGeneration).Execute));
    }

    #endregion

    #region implementation

    /// <summary>
    /// Must run on the owning thread, since Dispatcher.CurrentDispatcher returns the dispatcher of
    /// the calling thread.
    /// </summary>
    private void Init()
    {
      myMarshaller = Threading.Dispatcher.CurrentDispatcher;
      Logger.LogMessage("[JetDispatcher] Thread {0} created an Avalon marshaller.", StringUtil.ToThreadString(Thread));
    }

    /// <summary>
    /// Drains every message now in the calling thread's queue and returns how many were removed;
    /// under Mono it then drains this thread's closure queue. An exception while handling one
    /// message is logged, so the remaining messages still get pumped.
    /// </summary>
    private static unsafe int InternalPumpMessagesOnce()
    {
      var count = 0;
      MSG msg;

      while (User32Dll.PeekMessageW(&msg, null, 0, 0, 1 /*wRemoveMsg = PM_REMOVE*/) != 0)
      {
        try
        {
          // Messages that WinForms preprocessing reports as processed are neither translated nor
          // dispatched.
          if (!PreProcessMessage(&msg))
          {
            User32Dll.TranslateMessage(&msg);
            User32Dll.DispatchMessageW(&msg);
          }
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
        count++;
      }

      // Threads without a JetDispatcher get null here and only pump messages.
      var dispatcher = myRunsQueueWithoutMarshaller ? FromThread(Thread.CurrentThread) : null;
      if (dispatcher != null)
        dispatcher.ProcessQueue();
      return count;
    }

    /// <summary>
    /// Blocks the calling thread for up to timeout ms. With zero handles and QS.All,
    /// MsgWaitForMultipleObjects returns as soon as any input reaches the thread's queue.
    /// </summary>
    private static void InternalWaitForMessages(int timeout)
    {
      var dispatcher = myRunsQueueWithoutMarshaller ? FromThread(Thread.CurrentThread) : null;
      if (dispatcher != null)
        dispatcher.myQueuePosted.WaitOne(timeout);
      else
        Win32Declarations.MsgWaitForMultipleObjects(0, 0, false, timeout, QS.All);
    }

    /// <summary>
    /// Invoke without the marshaller (Mono): on the owning thread the action runs at once, from
    /// another thread it is queued and the caller waits until it has run.
    /// </summary>
    private void InvokeThroughQueue([NotNull] string name, [NotNull] Action action)
    {
      if (CheckAccess())
      {
        new Closure(EternalLifetime.Instance, name, action, this, myGeneration).Execute();
        return;
      }
      using (var done = new ManualResetEvent(false))
      {
        // The wrapper sets done in finally, so the waiting caller is released even when action
        // throws.
        BeginInvokeCore(new Closure(EternalLifetime.Instance, name, () =>
        {
          try
          {
            action();
          }
          finally
          {
            done.Set();
          }
        }, this, myGeneration));
        // Waits without limit, so this returns only once the owning thread pumps through Run or
        // InternalPumpMessagesOnce.
        done.WaitOne();
      }
    }

    /// <summary>
    /// Lets WinForms preprocess a raw message and returns true only when it reports the message as
    /// processed. The wParam and lParam are copied back because preprocessing may change them. Any
    /// exception is logged and treated as not processed.
    /// </summary>
    private static unsafe bool PreProcessMessage(MSG* msg)
    {
      try
      {
        var ctl = myControlInstanceForStaticMethods ?? (myControlInstanceForStaticMethods = new SWF.Control());
        var message = new SWF.Message
          {
            HWnd = (IntPtr)msg->hwnd,
            LParam = msg->lParam,
            WParam = msg->wParam,
            Msg = (int)msg->message
          };
        var returnCode = ctl.PreProcessControlMessage(ref message);
        msg->lParam = message.LParam;
        msg->wParam = message.WParam;
        return returnCode == SWF.PreProcessControlState.MessageProcessed;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return false;
      }
    }

    /// <summary>
    /// Enqueues the closure under the queue lock, then decides whether a drain pass must be
    /// scheduled, since one pass handles every item queued before it.
    /// </summary>
    private void BeginInvokeCore([NotNull] Closure closure)
    {
      if (closure == null)
        throw new ArgumentNullException("closure");
      AssertAsyncBehaviorSupported();

      // Enqueue the invokation
      int queueSize;
      int itemsQueuedSinceLastExecution;
      myQueueLock.Enter();
      try
      {
        myPendingInvocationsQueue.Enqueue(closure);
        queueSize = myPendingInvocationsQueue.Count;
        itemsQueuedSinceLastExecution = ++myItemsQueuedSinceLastExecution;
      }
      finally
      {
        myQueueLock.Exit();
      }

      // Schedules only for the first 3 enqueues since the last drain iteration, then on every
      // 1000th. With nothing drained, items 1, 2, 3 and 1000 schedule, while items 4 to 999 rely
      // on passes already pending. The count restarts at 0 once ProcessQueue takes the lock.
      if (itemsQueuedSinceLastExecution <= OptionCallNativeMarshallerForFirstItems || itemsQueuedSinceLastExecution % OptionCallNativeMarshallerEveryItems == 0)
      {
        if (JetDispatcher.OptionTrace)
          Logger.LogMessage("[JetDispatcher] BeginInvokeCore: calling Marshaller.BeginInvoke " + "after enqueueing {3} to schedulle processing of {2:N0} items in queue ({4:N0} queued since last execution). " + "Conditions: ({0})({1}).", itemsQueuedSinceLastExecution <= OptionCallNativeMarshallerForFirstItems, itemsQueuedSinceLastExecution % OptionCallNativeMarshallerEveryItems == 0, queueSize, closure.Name.QuoteIfNeeded(), itemsQueuedSinceLastExecution);
        // Under Mono the signal wakes InternalWaitForMessages, whose caller then runs the queue;
        // otherwise ProcessQueue is posted at Normal priority.
        if (myRunsQueueWithoutMarshaller)
          myQueuePosted.Set();
        else
          myMarshaller.BeginInvoke(Threading.DispatcherPriority.Normal, myDelegateProcessQueue);
      }
      else if (JetDispatcher.OptionTrace)
        Logger.LogMessage("[JetDispatcher] BeginInvokeCore: skipping Marshaller.BeginInvoke " + "after enqueueing {3} because processing of {2:N0} items in queue has already been schedulled ({4:N0} queued since last execution). " + "Conditions: ({0})({1}).", itemsQueuedSinceLastExecution <= OptionCallNativeMarshallerForFirstItems, itemsQueuedSinceLastExecution % OptionCallNativeMarshallerEveryItems == 0, queueSize, closure.Name.QuoteIfNeeded(), itemsQueuedSinceLastExecution);
      

      // Potential memory leak found!
      if (queueSize == OptionQueueReasonableSizeLimit)
      {
        // The size check uses equality, so this is logged when the queue grows through 10000
        // items, and again only if it drops and climbs back.
        var e = new InvalidOperationException(string.Format("The dispatcher queue size on thread {0} has reached the limit of {1:N0} items.", StringUtil.ToThreadString(Thread), OptionQueueReasonableSizeLimit));
        Logger.LogException(e);
      }
    }

    /// <summary>
    /// Runs closures from the front of the queue until it is empty or the front closure is newer
    /// than this pass. The first iteration takes the current generation and advances myGeneration,
    /// so closures queued while the pass runs carry a higher number and wait for a later pass. For
    /// example, with myGeneration 5 the pass uses 5, and a closure queued from inside an action
    /// gets 6 and stops the loop.
    /// </summary>
    private void ProcessQueue()
    {
      // This method operates with myPendingInvocationsQueue on
      // both threads, therefore we are protecting access to it
      // with a lock.
      uint generation = 0;
      try
      {
        while (true)
        {
          myQueueLock.Enter();
          Closure closure;
          try
          {
            if (generation == 0)
              generation = myGeneration++;

            myItemsQueuedSinceLastExecution = 0;

            if (myPendingInvocationsQueue.IsEmpty())
            {
              if (JetDispatcher.OptionTrace)
                Logger.LogMessage("[JetDispatcher] ProcessQueue: Queue now empty.");
              break;
            }

            closure = myPendingInvocationsQueue.Peek();
            if (closure.Generation > generation)
            {
              if (JetDispatcher.OptionTrace)
                Logger.LogMessage("[JetDispatcher] ProcessQueue: aborting queue processing " + "because the next item has a newer generation: {0:N0} > {1:N0}.", closure.Generation, generation);
              break;
            }
            // Dequeued only after the checks, so a closure left in place stays first for the next
            // pass.
            myPendingInvocationsQueue.Dequeue();
          }
          finally
          {
            myQueueLock.Exit();
          }

          // The lock is already released, so actions can queue more work while they run.
          if (JetDispatcher.OptionTrace)
            Logger.LogMessage("[JetDispatcher] ProcessQueue: extracted action to be executed now.");

          // Usually it should NOT throw exceptions __ever__.
          closure.Execute();
        }
      }
      catch (Exception ex)
      {
        // Closure.Execute logs its own exceptions, so this catch only sees failures in the queue
        // handling itself.
        Logger.LogException(ex);
      }
    }

    #endregion

    #region System.Object

    public override bool Equals(object obj)
    {
      if (object.ReferenceEquals(this, obj))
        return true;
      return Equals(obj as JetDispatcher);
    }

    /// <summary>
    /// Hashes by thread, matching Equals.
    /// </summary>
    public override int GetHashCode()
    {
      return Thread.GetHashCode();
    }

    public override string ToString()
    {
      return string.Format("JetDispatcher({0}:{1})", Thread.Name, Thread.ManagedThreadId);
    }

    #endregion
  }

  /// <summary>
  /// Wraps an exception thrown by a dispatcher action and records the dispatcher and the action
  /// name; its message holds the name, the inner message and the thread.
  /// </summary>
  public class JetDispatcherActionException : ApplicationException
  {
    [NotNull]private readonly JetDispatcher myDispatcher;
    [NotNull]private readonly string myName;

    public JetDispatcherActionException([NotNull] JetDispatcher dispatcher, [NotNull] string name, [NotNull] Exception ex)
      : base(string.Format("Error executing dispatcher action {0} on {2}. {1}", name.QuoteIfNeeded(), ex.Message, dispatcher.Thread.ToThreadString()), ex)
    {
      if (dispatcher == null)
        throw new ArgumentNullException("dispatcher");
      if (name == null)
        throw new ArgumentNullException("name");
      if (ex == null)
        throw new ArgumentNullException("ex");

      myDispatcher = dispatcher;
      myName = name;
    }

    [NotNull]
    public JetDispatcher Dispatcher
    {
      get { return myDispatcher; }
    }

    [NotNull]
    public string Name
    {
      get { return myName; }
    }
  }

  partial class JetDispatcher
  {
    /// <summary>
    /// Used by BeginInvokeCore: a pass is scheduled for the first 3 enqueues since the last drain
    /// and then every 1000th, and a log entry is written at 10000 queued items.
    /// </summary>
    private const int OptionCallNativeMarshallerForFirstItems = 3;
    private const int OptionCallNativeMarshallerEveryItems = 1000;
    private const int OptionQueueReasonableSizeLimit = 10000;

    /// <summary>
    /// One queued action, holding its name, the target dispatcher, the generation current when it
    /// was created, and a cancellation lifetime.
    /// </summary>
    private sealed class Closure
    {
      [CanBeNull] private Action myAction;
      private readonly JetDispatcher myDispatcher;
      public readonly string Name;
      private readonly LifetimeDefinition myLifetimeDefinitionExecute;
      public readonly uint Generation;

      [CanBeNull]
      public Action Action
      {
        [DebuggerStepThrough]
        get { return myAction; }
      }

      public Closure([NotNull] Lifetime lifetime, [NotNull] string name, [NotNull] Action action, [NotNull] JetDispatcher dispatcher, uint generation)
      {
        if (lifetime == null)
          throw new ArgumentNullException("lifetime");
        if (string.IsNullOrEmpty(name))
          throw new ArgumentNullException("name");
        if (action == null)
          throw new ArgumentNullException("action");
        if (dispatcher == null)
          throw new ArgumentNullException("dispatcher");

        Name = name;
        myAction = action;
        myDispatcher = dispatcher;
        Generation = generation;

        if (JetDispatcher.OptionTrace)
          Logger.LogMessage(StringUtil.FormatQuoted("[JetDispatcher] Queueing {0}.", Name));

        // Nested lifetime: ending the caller's lifetime before Execute clears myAction, which
        // turns the run into a skip.
        myLifetimeDefinitionExecute = Lifetimes.Define(lifetime);
        myLifetimeDefinitionExecute.Lifetime.AddAction(() => myAction = null);
      }

      /// <summary>
      /// Must run on the dispatcher's thread. AssertAccess failures, skips and action exceptions
      /// are all logged rather than thrown to the caller.
      /// </summary>
      public void Execute()
      {
        try
        {
          myDispatcher.AssertAccess();
          // Read before Terminate, because terminating the definition runs the handler that clears
          // myAction.
          var action = myAction;
          myLifetimeDefinitionExecute.Terminate();
          if (action == null)
          {
            if (JetDispatcher.OptionTrace)
              Logger.LogMessage(StringUtil.FormatQuoted("[JetDispatcher] Skipping scheduled execution of {0} because it was canceled.", Name));
            return;
          }

          using (JetDispatcher.OptionTrace ? new LogCookie(StringUtil.FormatQuoted("[JetDispatcher] Executing {0}.", Name)) : Disposable.Empty)
            try
            {
              action.Invoke();
            }
            catch (Exception ex)
            {
              // Wrapped to carry the dispatcher and name, then caught just below and logged.
              throw new JetDispatcherActionException(myDispatcher, Name, ex);
            }
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
      }
    }
  }
}
