using System;

namespace JetBrains.Util
{
  /// <summary>
  /// Gets every message, error and exception the <see cref="Logger"/> logs.
  /// </summary>
  public interface ILogEventListener
  {
    void OnError(string error);
    void OnException(Exception ex);
    void OnMessage(string message, LoggingLevel level);
  }
}
