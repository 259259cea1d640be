namespace JetBrains.Util
{
  /// <summary>
  /// Importance of a log message: a lower value is more important. The log file takes the messages
  /// at or below <see cref="Logger.FileLoggingLevel"/>; the default is NORMAL.
  /// </summary>
  public enum LoggingLevel
  {
    CRITICAL = -2,
    WARN = -1,
    NORMAL = 0,
    MESSAGE = 1,
    INFO = 2,
    VERBOSE = 3,
    TRACE = 4,
    CALL = 5,
    MAXIMAL = 6
  }
}
