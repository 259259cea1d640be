using System;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// A logger that throws exception by <code>LogOrThrowException</code> method and forwards all other
  /// methods response object to specified logger.
  /// </summary>
  public class ThrowWhatYouCanLogger : ILogger
  {
    /// <summary>
    /// Receives everything except LogOrThrowException calls.
    /// </summary>
    private readonly ILogger myLoggerForWhatCannotBeThrown;

    public ThrowWhatYouCanLogger([NotNull] ILogger loggerForWhatCannotBeThrown)
    {
      if (loggerForWhatCannotBeThrown == null) throw new ArgumentNullException("loggerForWhatCannotBeThrown");
      myLoggerForWhatCannotBeThrown = loggerForWhatCannotBeThrown;
    }

    void ILogger.LogException(Exception ex, ExceptionOrigin origin)
    {
      myLoggerForWhatCannotBeThrown.LogException(ex, origin);
    }

    void ILogger.LogOrThrowException(Exception ex, ExceptionOrigin origin)
    {
      // Never logs here; the wrapped exception always propagates to the caller.
      throw LoggerException.WrapException(ex);
    }

    void ILogger.LogMessage(string message, LoggingLevel level)
    {
      myLoggerForWhatCannotBeThrown.LogMessage(message, level);
    }
  }
}
