/*
 * Keeps exceptions, and optionally messages, in memory instead of reporting them, while sending a
 * chosen subset on to a forward logger. At most one list of origin types steers exceptions. With a
 * pass-only list, matching origins are forwarded and the rest recorded. With a record-only list,
 * matching origins are recorded and the rest forwarded. With neither list, everything is recorded.
 * Exceptions and messages each have their own spin lock, and the copy methods return snapshots
 * taken under it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Util.Concurrency;

namespace JetBrains.Util
{
  /// <summary>
  /// A logger that does not log exception or messages, but stores them in internal storage.
  /// Recorded exceptions can be got by <code>CopyExceptions</code>. <code>CopyExceptionsAndClear</code>
  /// copies the exceptions and removes them from the internal storage. To check for loud exceptions
  /// being recorded, use <code>IsWithLoudExceptions</code>.
  /// </summary>
  public class RecordingLogger : ILogger
  {
    public struct MessageWithImportance
    {
      public string Message;
      public LoggingLevel Importance;
    }

    /// <summary>
    /// One recorded entry; Exception holds the wrapped exception, which may differ from the one
    /// originally logged.
    /// </summary>
    public struct ExceptionWithOrigin
    {
      public Exception Exception;
      public ExceptionOrigin Origin;
    }

    /// <summary>
    /// Throw makes LogOrThrowException throw at once instead of recording; LogException is
    /// unaffected.
    /// </summary>
    public enum LogOrThrowExceptions
    {
      Log,
      Throw
    }

    /// <summary>
    /// Pass forwards messages to the forward logger; Record stores them and forwards nothing.
    /// </summary>
    public enum RecordOrPassMessages
    {
      Pass,
      Record
    }

    private readonly RecordOrPassMessages myRecordOrPassMessages;
    private readonly ILogger myLoggerForwardTo;
    private readonly IList<Type> myTypesExoriginPassOnly;
    private readonly IList<Type> myTypesExoriginRecordOnly;
    // for every exception wrap it in ExceptionWithExorigin
    private readonly List<ExceptionWithOrigin> myExceptions = new List<ExceptionWithOrigin>();
    private readonly List<MessageWithImportance> myMessages = new List<MessageWithImportance>();
    private readonly bool myIsReThrowingWhenAllowed;
    /// <summary>
    /// Counts recorded entries whose origin is not an InformationalExorigin; it backs
    /// IsWithLoudExceptions and is reset to zero only by CopyExceptionsAndClear.
    /// </summary>
    private int myLoudExceptionsCount;
    private SpinWaitLock myLockExceptions;
    private SpinWaitLock myLockMessages;

    ///<summary>
    /// Initializes a new instance of the <see cref="RecordingLogger"/> class.
    ///</summary>
    public RecordingLogger(
      LogOrThrowExceptions logOrThrowExceptions,
      RecordOrPassMessages recordOrPassMessages,
      [NotNull] ILogger loggerForwardTo,
      [CanBeNull] IList<Type> typesExoriginPassOnly,
      [CanBeNull] IList<Type> typesExoriginRecordOnly)
    {
      if (loggerForwardTo == null)
        throw new ArgumentNullException("loggerForwardTo");
      // Both lists together are rejected, since one origin could then be marked for both passing
      // and recording.
      if (typesExoriginPassOnly != null && typesExoriginRecordOnly != null)
        throw new ArgumentException("Cannot have exception origings list for pass and record at the same time. At most one list can be specified.");

      myIsReThrowingWhenAllowed = logOrThrowExceptions == LogOrThrowExceptions.Throw;
      myRecordOrPassMessages = recordOrPassMessages;
      myLoggerForwardTo = loggerForwardTo;
      myTypesExoriginPassOnly = typesExoriginPassOnly;
      myTypesExoriginRecordOnly = typesExoriginRecordOnly;
    }

    private void LogExceptionCore(Exception ex, ExceptionOrigin origin)
    {
      if (myTypesExoriginPassOnly != null)
      {
        bool mustBePassedOnly = false;
        for (int i = 0; i < myTypesExoriginPassOnly.Count; i++)
        {
          Type type = myTypesExoriginPassOnly[i];
          // IsInstanceOfType matches subclasses too, e.g. typeof(InCodeExorigin) in the list also
          // matches AssertionExorigin, ForeignCodeExorigin and AlgorithmExorigin.
          if (type.IsInstanceOfType(origin))
          {
            mustBePassedOnly = true;
            break;
          }
        }
        if (mustBePassedOnly)
        {
          myLoggerForwardTo.LogException(ex, origin);
          return;
        }
      }
      else if (myTypesExoriginRecordOnly != null)
      {
        bool mustBePassed = true;
        for (int i = 0; i < myTypesExoriginRecordOnly.Count; i++)
        {
          Type type = myTypesExoriginRecordOnly[i];
          if (type.IsInstanceOfType(origin))
          {
            mustBePassed = false;
            break;
          }
        }
        if (mustBePassed)
        {
          myLoggerForwardTo.LogException(ex, origin);
          return;
        }
      }

      // Only exceptions that reach recording are wrapped; forwarded ones keep their original form.
      ex = LoggerException.WrapException(ex);

      myLockExceptions.Enter();
      try
      {
        myExceptions.Add(new ExceptionWithOrigin() { Exception = ex, Origin = origin });

        // E.g. after one AssertionExorigin entry and two InformationalExorigin entries, the list
        // holds 3 entries and the count is 1.
        myLoudExceptionsCount += origin is InformationalExorigin ? 0 : 1;
      }
      finally
      {
        myLockExceptions.Exit();
      }
    }

    void ILogger.LogException(Exception ex, ExceptionOrigin origin)
    {
      LogExceptionCore(ex, origin);
    }

    void ILogger.LogOrThrowException(Exception ex, ExceptionOrigin origin)
    {
      // This throws before the origin filter runs, so in Throw mode this call neither records nor
      // forwards anything.
      if (myIsReThrowingWhenAllowed)
        throw LoggerException.WrapException(ex);

      LogExceptionCore(ex, origin);
    }

    void ILogger.LogMessage(string message, LoggingLevel level)
    {
      if (myRecordOrPassMessages == RecordOrPassMessages.Pass)
      {
        myLoggerForwardTo.LogMessage(message, level);
        return;
      }
      myLockMessages.Enter();
      try
      {
        myMessages.Add(new MessageWithImportance() { Message = message, Importance = level });
      }
      finally
      {
        myLockMessages.Exit();
      }
    }

    [NotNull]
    public IList<ExceptionWithOrigin> CopyExceptions()
    {
      myLockExceptions.Enter();
      try
      {
        // ToArray returns a new array, so the caller can iterate it while other threads keep
        // logging.
        return myExceptions.ToArray();
      }
      finally
      {
        myLockExceptions.Exit();
      }
    }

    [CanBeNull]
    public CompoundException CopyExceptionsCompound()
    {
      IList<ExceptionWithOrigin> exceptions = CopyExceptions();
      // An empty snapshot yields null rather than an empty compound; otherwise origins are dropped
      // and only the exceptions go in.
      if (CollectionUtil.IsEmpty(exceptions))
        return null;

      CompoundException ret = new CompoundException();
      ret.Exceptions.AddRange(exceptions.Select(exo => exo.Exception));
      return ret;
    }

    /// <summary>
    /// Returns all exceptions without messages and clears the list.
    /// </summary>
    [NotNull]
    public IList<ExceptionWithOrigin> CopyExceptionsAndClear()
    {
      myLockExceptions.Enter();
      try
      {
        // Copy, clear and counter reset share one locked section, so a concurrently logged
        // exception lands either in the returned array or in the list that remains.
        ExceptionWithOrigin[] exceptions = myExceptions.ToArray();
        myExceptions.Clear();
        myLoudExceptionsCount = 0;
        return exceptions;
      }
      finally
      {
        myLockExceptions.Exit();
      }
    }

    [CanBeNull]
    public CompoundException CopyExceptionsAndClearCompound()
    {
      IList<ExceptionWithOrigin> exceptions = CopyExceptionsAndClear();
      if (CollectionUtil.IsEmpty(exceptions))
        return null;

      CompoundException ret = new CompoundException();
      ret.Exceptions.AddRange(exceptions.Select(exo => exo.Exception));
      return ret;
    }

    public bool IsWithLoudExceptions
    {
      // Read without taking the lock; VolatileRead keeps the read from using a stale cached value.
      get { return Thread.VolatileRead(ref myLoudExceptionsCount) > 0; }
    }
  }
}
