/*
 * Receives error text from RemoteUnhandledExceptionLogger, which AssemblyTest starts for each test
 * domain, and writes it both to the local log4net logger and to the build messages with error
 * status.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using log4net;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public class ErrorLoggerImpl : RemoteUnhandledExceptionLogger.IErrorLogger
  {
    private readonly ITextMessage myTextMessage;
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    public ErrorLoggerImpl(ITextMessage textMessage)
    {
      myTextMessage = textMessage;
    }

    public void Error(string message)
    {
      LOG.Error(message);
      myTextMessage.Message(DateTime.Now, message, Status.ERROR);
    }
  }
}
