/*
 * Lets threads signal and wait on a shared counter guarded by one monitor: once the signal count
 * reaches the party number, the completion function turns the accumulated input into Output and
 * all waiting threads are woken. Wait is a Signal of zero that blocks, and Reset zeroes the count.
 */
using System;
using System.Threading;

namespace JetBrains.Threading
{
  public class JetBarrier<TIn, TOut>
  {
    private readonly object myLock = new object();
    private int myPartiesNumber;
    private Func<TIn, TOut> myAfterAllPartiesFinishedFunction;
    private TIn myCumulativeInput;
    private TOut myOutput;
    private int myCurrentPartiesSignaled;

    public TIn CumulativeInput
    {
      get
      {
        lock (myLock)
          return myCumulativeInput;
      }
    }

    public TOut Output
    {
      get
      {
        lock (myLock)
          return myOutput;
      }
    }

    public JetBarrier(int partiesNumber, Func<TIn, TOut> afterAllPartiesFinishedFunction)
    {
      myPartiesNumber = partiesNumber;
      myAfterAllPartiesFinishedFunction = afterAllPartiesFinishedFunction;
    }

    /// <summary>
    /// Monitor.Wait releases the lock while blocked and returns on a pulse or timeout, so a waiter
    /// can resume before all parties have signalled; -1 waits without limit.
    /// </summary>
    public void Signal(bool awaitForAllParties = false, int numberOfSignals = 1, Func<TIn, TIn> inputUpdater = null, int waitTimeoutMilliseconds = -1)
    {
      lock (myLock)
      {
        if (inputUpdater != null) myCumulativeInput = inputUpdater(CumulativeInput);
        myCurrentPartiesSignaled += numberOfSignals;
        // Every signal that finds the count at or above the party number runs the function again,
        // since only Reset lowers the count.
        if (myCurrentPartiesSignaled >= myPartiesNumber)
        {
          if (myAfterAllPartiesFinishedFunction != null) myOutput = myAfterAllPartiesFinishedFunction(CumulativeInput);
          Monitor.PulseAll(myLock);
        }
        else if (awaitForAllParties)
          Monitor.Wait(myLock, waitTimeoutMilliseconds);
      }
    }

    public void Wait(int waitTimeoutMilliseconds = -1)
    {
      Signal(awaitForAllParties: true, numberOfSignals: 0, waitTimeoutMilliseconds: waitTimeoutMilliseconds);
    }

    public void Reset(bool releaseWaitingThreads = true)
    {
      lock (myLock)
      {
        myCurrentPartiesSignaled = 0;
        if (releaseWaitingThreads) Monitor.PulseAll(myLock);
      }
    }
  }

  /// <summary>
  /// Adapts an action to the function slot, returning null as Output.
  /// </summary>
  public class JetBarrier : JetBarrier<object, object>
  {
    public JetBarrier(int partiesNumber, Action afterAllPartiesFinishedAction)
      : base(partiesNumber, _ => { afterAllPartiesFinishedAction(); return default(object); })
    { }
  }

  public class JetBarrier<TIn> : JetBarrier<TIn, object>
  {
    public JetBarrier(int partiesNumber, Action<TIn> afterAllPartiesFinishedAction)
      : base(partiesNumber, x => { afterAllPartiesFinishedAction(x); return default(object); })
    { }
  }
}
