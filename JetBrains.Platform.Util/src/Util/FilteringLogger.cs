/*
 * Forwards each of the three logging calls to a target logger, unless the matching optional
 * predicate is present and returns false. A null predicate means the call is always forwarded. If
 * a predicate itself throws, its exception is logged to the target with a ForeignCodeExorigin and
 * the original call is still forwarded. A failing filter therefore lets entries through rather
 * than losing them.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// This logger retranslates object to <code>loggerForwardTo</code>. It does not create exceptions neither.
  /// Constructor has optional parameters (<code>FIsForwardingException</code>, <code>FIsForwardingThrowableException</code>,
  /// <code>FIsForwardingMessage</code>): iff parameter is specified and parameter returns false, the method does not
  /// retranslate call.
  /// </summary>
  public class FilteringLogger : ILogger
  {
    private readonly ILogger myLoggerForwardTo;
    /// <summary>
    /// Decides on LogException calls, while the next field decides on LogOrThrowException calls.
    /// Keeping them apart lets logged and throwable exceptions be filtered differently.
    /// </summary>
    private readonly Func<Exception, ExceptionOrigin, bool> myFIsForwardingException;
    private readonly Func<Exception, ExceptionOrigin, bool> myFIsForwardingThrowableException;
    private readonly Func<string, LoggingLevel, bool> myFIsForwardingMessage;

    /// <summary>
    /// Only the target logger is required; any of the predicates may be null.
    /// </summary>
    public FilteringLogger([NotNull] ILogger loggerForwardTo, [CanBeNull] Func<Exception, ExceptionOrigin, bool> FIsForwardingException, [CanBeNull] Func<Exception, ExceptionOrigin, bool> FIsForwardingThrowableException, [CanBeNull] Func<string, LoggingLevel, bool> FIsForwardingMessage)
    {
      if (loggerForwardTo == null) throw new ArgumentNullException("loggerForwardTo");

      myLoggerForwardTo = loggerForwardTo;
      myFIsForwardingException = FIsForwardingException;
      myFIsForwardingThrowableException = FIsForwardingThrowableException;
      myFIsForwardingMessage = FIsForwardingMessage;
    }

    public void LogException(Exception ex, ExceptionOrigin origin)
    {
      if (myFIsForwardingException != null)
      {
        try
        {
          // Returning here drops the call entirely, so the target never sees it.
          if (!myFIsForwardingException(ex, origin))
            return;
        }
        catch (Exception exOnLog)
        {
          // After the predicate's failure is logged, control leaves the catch and falls through to
          // forward the original exception.
          myLoggerForwardTo.LogException(exOnLog, new ForeignCodeExorigin());
        }
      }
      myLoggerForwardTo.LogException(ex, origin);
    }

    public void LogMessage(string message, LoggingLevel level)
    {
      if (myFIsForwardingMessage != null)
      {
        try
        {
          if (!myFIsForwardingMessage(message, level))
            return;
        }
        catch (Exception exOnLog)
        {
          myLoggerForwardTo.LogException(exOnLog, new ForeignCodeExorigin());
        }
      }
      myLoggerForwardTo.LogMessage(message, level);
    }

    public void LogOrThrowException(Exception ex, ExceptionOrigin origin)
    {
      if (myFIsForwardingThrowableException != null)
      {
        try
        {
          if (!myFIsForwardingThrowableException(ex, origin))
            return;
        }
        catch (Exception exOnLog)
        {
          myLoggerForwardTo.LogException(exOnLog, new ForeignCodeExorigin());
        }
      }
      myLoggerForwardTo.LogOrThrowException(ex, origin);
    }
  }
}
