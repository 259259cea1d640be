/*
 * Wraps another logger, forwards every call to it unchanged, and counts the calls in three
 * counters that the properties below read. LogException calls with an InformationalExorigin count
 * as silent. Other LogException calls and every LogOrThrowException call count as loud, and
 * messages are counted separately. Increments use Interlocked, so concurrent logging threads do
 * not lose counts.
 */
using System;
using System.Threading;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// A logger that counts how many times user have tried to log exceptions or messages.
  /// </summary>
  public class CountingLogger : ILogger
  {
    private readonly ILogger myLoggerForward;

    private int _nLogException = 0;
    private int _nLogExceptionSilently = 0;
    private int _nLogMessage = 0;

    public CountingLogger([NotNull] ILogger loggerForward)
    {
      if (loggerForward == null) throw new ArgumentNullException("loggerForward");
      myLoggerForward = loggerForward;
    }

    void ILogger.LogException(Exception ex, ExceptionOrigin origin)
    {
      // The test is by type, so any subclass of InformationalExorigin would also count as silent.
      if (origin is InformationalExorigin)
        Interlocked.Increment(ref _nLogExceptionSilently);
      else
        Interlocked.Increment(ref _nLogException);
      myLoggerForward.LogException(ex, origin);
    }

    void ILogger.LogOrThrowException(Exception ex, ExceptionOrigin origin)
    {
      // There is no origin check here, so an informational origin passed through
      // LogOrThrowException still counts as loud.
      Interlocked.Increment(ref _nLogException);
      myLoggerForward.LogOrThrowException(ex, origin);
    }

    void ILogger.LogMessage(string message, LoggingLevel level)
    {
      Interlocked.Increment(ref _nLogMessage);
      myLoggerForward.LogMessage(message, level);
    }

    public int LoggedExceptionsSilent
    {
      get { return _nLogExceptionSilently; }
    }

    public int LoggedExceptionsLoud
    {
      get { return _nLogException; }
    }

    public int LoggedExceptionAnyKind
    {
      // Sum of both kinds, e.g. 2 silent and 3 loud give 5.
      get { return _nLogExceptionSilently + _nLogException; }
    }

    public int LoggedMessages
    {
      get { return _nLogMessage; }
    }

    public bool IsWithAnyExceptions
    {
      get { return LoggedExceptionAnyKind > 0; }
    }

    public bool IsWithLoudExceptions
    {
      get { return LoggedExceptionsLoud > 0; }
    }

    public bool IsWithSilentExceptions
    {
      get { return LoggedExceptionsSilent > 0; }
    }

    public void ResetCounters()
    {
      _nLogException = 0;
      _nLogExceptionSilently = 0;
      _nLogMessage = 0;
    }
  }
}
