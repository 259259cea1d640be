/*
 * Receives unhandled exception messages from a test domain, as AssemblyTest.LoadTestDomain wires
 * it. Each message is written both to the log and to the build log as a warning.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.Utils;
using log4net;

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
            myTextMessage.Message(DateTime.Now, message, Status.WARNING);
        }
    }
}
