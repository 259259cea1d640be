/*
 * Collects logged exceptions into one CompoundException instead of reporting them, and throws that
 * compound when its owner ends. With a lifetime, ThrowUp is registered as a lifetime action;
 * without one, disposing the instance calls it. Messages are discarded, and LogOrThrowException
 * records rather than throws. A spin lock guards the compound's list so that concurrent log calls
 * and the final throw do not race on it.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util.Concurrency;

namespace JetBrains.Util
{
  /// <summary>
  /// A logger that stores all logged exceptions during its lifetime and then throws them up on <code>Dispose</code> or
  /// <code>Terminate</code> make call. This logger does not log messages.
  /// </summary>
  public class RecordAndThrowLogger : ILogger, IDisposable
  {
    #region Enum InformationalExceptions

    public enum InformationalExceptions
    {
      /// <summary>
      /// Drop exceptions whose origin is an InformationalExorigin.
      /// </summary>
      Ignore,
      /// <summary>
      /// Record informational exceptions like any other.
      /// </summary>
      TreatAsExceptions
    }

    #endregion

    private readonly InformationalExceptions myInformationalExceptions;
    /// <summary>
    /// Non-null only when the instance is created without a lifetime; Dispose uses this to reject
    /// lifetime mode.
    /// </summary>
    private readonly IDisposable myMustBeDisposed;

    private readonly CompoundException myCompoundException = new CompoundException();
    private SpinWaitLockRef myLock = new SpinWaitLockRef();

    public RecordAndThrowLogger([NotNull] Lifetime lifetime, InformationalExceptions informationalExceptions)
    {
      myInformationalExceptions = informationalExceptions;

      if (lifetime == null) throw new ArgumentNullException("lifetime");
      lifetime.AssertEverTerminated(GetType().Name).AddAction(() => ThrowUp());
    }

    public RecordAndThrowLogger(InformationalExceptions informationalExceptions)
    {
      myInformationalExceptions = informationalExceptions;
      
      myMustBeDisposed = Disposable.CreateBracket_FinalizableFreeThreaded(
        GetType().Name, 
        EmptyAction.Instance,
        EmptyAction.Instance,
        "The record-and-throw logger has never been terminated.");
    }

    void ILogger.LogException(Exception ex, ExceptionOrigin origin)
    {
      if (myInformationalExceptions == InformationalExceptions.Ignore && origin is InformationalExorigin)
        return;

      using (myLock.Push())
        myCompoundException.Exceptions.Add(ex);
    }

    void ILogger.LogOrThrowException(Exception ex, ExceptionOrigin origin)
    {
      if (myInformationalExceptions == InformationalExceptions.Ignore && origin is InformationalExorigin)
        return;

      using (myLock.Push())
        myCompoundException.Exceptions.Add(ex);
    }

    void ILogger.LogMessage(string message, LoggingLevel level)
    {
    }

    #region Disposable

    void IDisposable.Dispose()
    {
      if (myMustBeDisposed == null)
        throw new InvalidOperationException("This logger is lifetimed and is not disposable in this mode.");

      // The bracket is disposed before ThrowUp, so it is released even when ThrowUp throws.
      myMustBeDisposed.Dispose();
      ThrowUp();
    }

    #endregion

    private void ThrowUp()
    {
      // The throw happens inside the using block, and the using still releases the lock as the
      // exception propagates. Recorded exceptions are not cleared, so a later call throws the same
      // compound again.
      using (myLock.Push())
        if (! myCompoundException.Exceptions.IsEmpty())
          throw myCompoundException;
    }
  }
}
