using System;

namespace JetBrains.Util
{
  /// <summary>
  /// Where code reports exceptions and messages; the origin tells whose fault an exception is.
  /// </summary>
  public interface ILogger
  {
    void LogException(Exception ex, ExceptionOrigin origin);
    /// <summary>Logs the exception, or throws it where the logger lets errors through.</summary>
    void LogOrThrowException(Exception ex, ExceptionOrigin origin);
    void LogMessage(string message, LoggingLevel level = LoggingLevel.NORMAL);
  }
}
