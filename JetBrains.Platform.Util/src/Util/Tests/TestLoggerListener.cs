using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using JetBrains.Util.Concurrency;

namespace JetBrains.Util.Tests
{
  /// <summary>
  /// Collects exceptions logged while it is attached and throws them together on Dispose.
  /// </summary>
  public class TestLoggerListener : ILogEventListener, IDisposable
  {
    readonly bool myIsSuppressingExceptions;
    SpinWaitLock myLock;
    readonly bool myOldAllowExceptionsValue;


    // The reason we're not exposing exceptions an IEnumerable<Exception> is that it invalidates 
    // threading assumptions. Easy to reproduce, just do a foreach while other threads are logging.
    // Might want to tackle this in Logger itself if this becomes a problem in production code.
    CompoundException myLoggedExceptions = new CompoundException();

    EventHandler myExceptionLogged = delegate { };


    public TestLoggerListener()
      : this(false) { }

    /// <summary>
    /// With bSuppressExceptions the logger's AllowExceptions is turned off for the listener's
    /// lifetime and the old value is restored on Dispose.
    /// </summary>
    public TestLoggerListener(bool bSuppressExceptions)
    {
      Logger.AppendListener(this);

      if (bSuppressExceptions)
      {
        myIsSuppressingExceptions = true;
        myOldAllowExceptionsValue = Logger.AllowExceptions;
        Logger.AllowExceptions = false;
      }
    }

    [NotNull]
    public CompoundException LoggedExceptions
    {
      get { return myLoggedExceptions; }
    }

    public void Dispose(bool bCaptureFinallyExceptions)
    {
      // A forced full collection runs finalizers first, so exceptions they log are captured before
      // the listener detaches.
      if (bCaptureFinallyExceptions)
        GC.GetTotalMemory(true);
      Dispose();
    }

    [NotNull]
    public CompoundException RecycleLoggedExceptions()
    {
      // The collection is swapped under the lock so callers get a snapshot while logging threads
      // keep writing to the new one.
      myLock.Enter();
      CompoundException exception;
      try
      {
        exception = myLoggedExceptions;
        myLoggedExceptions = new CompoundException();
      }
      finally
      {
        myLock.Exit();
      }
      return exception;
    }

    public event EventHandler ExceptionLogged
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { myExceptionLogged += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { myExceptionLogged -= value; }
    }
    
    /// <summary>
    /// The setting is restored and the listener removed before throwing, so a failure here leaves
    /// the logger as it was.
    /// </summary>
    public void Dispose()
    {
      if (myIsSuppressingExceptions)
        Logger.AllowExceptions = myOldAllowExceptionsValue;
      Logger.RemoveListener(this);

      var exception = RecycleLoggedExceptions();
      if (exception.Exceptions.Count > 0)
        throw exception;
    }

    public void OnError(string error)
    {
    }

    public void OnException(Exception ex)
    {
      // If the exception is about to be thrown by the logger, then there's no need to expect it.
      // The logger will wrap it in LoggerException before throwing it, so let's make this difference
      // transparent.
      if (Logger.AllowExceptions)
      {
        while (ex is LoggerException && ex.InnerException != null)
          ex = ex.InnerException;
        throw ex;
      }
      IList<Exception> exceptions = null;
      // The first CompoundException in the inner chain contributes its members instead of the
      // outer exception.
      for (Exception current = ex; current != null; current = current.InnerException)
      {
        if (current is CompoundException)
        {
          exceptions = ((CompoundException)current).Exceptions;
          break;
        }
      }

      if (exceptions == null)
        exceptions = new[] { ex };
      myLock.Enter();
      try
      {
        myLoggedExceptions.Exceptions.AddRange(exceptions);
      }
      finally
      {
        myLock.Exit();
      }

      // Raised outside the lock, so handlers may call RecycleLoggedExceptions.
      myExceptionLogged(this, EventArgs.Empty);
    }

    public void OnMessage(string message, LoggingLevel level)
    {
    }
  }
}
