/*
 * Implements ILogger by forwarding to the static Logger. Exceptions whose origin is an
 * InformationalExorigin are logged silently, and any other origin goes through
 * Logger.LogException. Messages pass straight through with their level.
 */
using JetBrains.Application.Env;
using JetBrains.Util;

namespace JetBrains.Application.ComponentModel
{
  [EnvironmentComponent(Sharing.Common)]
  public class LoggerComponent : ILogger
  {
    void ILogger.LogException(System.Exception ex, ExceptionOrigin origin)
    {
      if (origin is InformationalExorigin)
        Logger.LogExceptionSilently(ex);
      else
        Logger.LogException(ex);
    }

    void ILogger.LogOrThrowException(System.Exception ex, ExceptionOrigin origin)
    {
      if (origin is InformationalExorigin)
        Logger.LogExceptionSilently(ex);
      else
        Logger.LogException(ex);
    }

    void ILogger.LogMessage(string message, LoggingLevel level)
    {
      Logger.LogMessage(level, message);
    }
  }
}
