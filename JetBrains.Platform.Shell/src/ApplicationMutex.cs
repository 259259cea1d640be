using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.Application
{
  /// <summary>
  /// Wraps a named system mutex that is shared across processes. Every wait and release runs on one
  /// dedicated dispatcher thread, because a mutex can only be released by the thread that acquired
  /// it.
  /// </summary>
  public class ApplicationMutex
  {
    [NotNull] private readonly Mutex myMutex;
    [NotNull] private readonly string myMutexName;
    private volatile bool myOwned;

    private static readonly JetDispatcher ourDispatcher = JetDispatcher.CreateDispatcherThread(EternalLifetime.Instance, "ApplicationMutices");

    public void Release()
    {
      // This unlocked check is only a fast path. The flag is checked again on the dispatcher
      // thread, where changes to it are serialized.
      if (!myOwned)
        return;
        
      ExecuteDispatcherThread(() =>
        {
          try
          {
            if (myOwned)
            {
              myMutex.ReleaseMutex();
              Logger.LogMessage(LoggingLevel.NORMAL, "[Mutex] Released: {0}", myMutexName);
            }
            myOwned = false;
          }
          catch (AbandonedMutexException)
          {
            /* simple ignore this exception 
            // it is thrown by ReleaseMutex if mutex was used in another thread of this process (and this thread finished work before we tried to release mutex) */
          }
          // Ownership is cleared even when release throws AbandonedMutexException, so a later
          // TryAquire will try again.
          myOwned = false;
        });
    }

    public ApplicationMutex([NotNull] string mutexName)
    {
      myMutexName = mutexName;
      // initiallyOwned is false, so the constructor never blocks or takes ownership.
      myMutex = new Mutex(false, myMutexName);
      myOwned = false;
    }

    /// <summary>
    /// Does not wait: WaitOne(0) returns at once. It returns true if this instance already holds
    /// the mutex.
    /// </summary>
    public bool TryAquire()
    {
      if (myOwned)
        return true;

      ExecuteDispatcherThread(() =>
        {
          try
          {
            if (!myOwned)
            {
              bool isOwned = myMutex.WaitOne(0, false);

              if (isOwned)
              {
                myOwned = true;
                Logger.LogMessage(LoggingLevel.NORMAL, "[Mutex] Acquired: {0}", myMutexName);
              }
              else if (Logger.FileLoggingLevel == LoggingLevel.VERBOSE)
                Logger.LogMessage(LoggingLevel.VERBOSE, "[Mutex] Failed acquiring: {0}", myMutexName);
            }
            
          }
          catch (AbandonedMutexException)
          {
            /* the mutex is acquired even when this exception is thrown
            // it is thrown by WaitOne if mutex was used in another thread of this process (and this thread finished work before we tried to release mutex) */
            myOwned = true;
            Logger.LogMessage(LoggingLevel.NORMAL, "[Mutex] Acquired: {0}", myMutexName);
          }
        });
      
      // If the wait threw AbandonedMutexException, the mutex was still acquired and ownership is
      // recorded.
      return myOwned;
    }

    static void ExecuteDispatcherThread(Action action)
    {
      ourDispatcher.Invoke("ApplicationMutex.ExecuteInDispatcherThread", action);
    }
  }
}
