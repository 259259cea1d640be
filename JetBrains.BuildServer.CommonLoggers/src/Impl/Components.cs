/*
 * Holds three container components: one runs an executable through ProcessRun, one detects service
 * messages by their prefix, and one closes the main logger's open blocks and waits for the output
 * when disposed.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.Utils.Runtime;

namespace JetBrains.BuildServer.CommonLoggers.Impl
{
  [ComponentImplementation]
  public class ProcessRunImpl : IProcessRun
  {
    public int RunWithCommandLine(PlatformVersion version, PlatformType platform, string executable, string[] arguments)
    {
      return ProcessRun.RunWithCommandLine(version, platform, executable, arguments);
    }
  }

  [ComponentImplementation]
  public class ServiceMessageDetector : IServiceMessageDetector
  {
    public bool ContainsServiceMessage(string text)
    {
      // Ordinal search anywhere in the text, not only at its start, so a prefix inside a line
      // counts; null text never does.
      return text != null && text.IndexOf(ServiceMessage.PREFIX, StringComparison.Ordinal) >= 0;
    }
  }

  /// <summary>
  /// Disposed with the program's container: closes the blocks of the main flow still open.
  /// </summary>
  [ComponentImplementation]
  public class PendingBlockFlusher : ISyneLioPendingBlockFlusher, IDisposable
  {
    private readonly ServiceMessageLogger myLogger;
    private readonly ServiceMessageOutput myOutput;

    public PendingBlockFlusher(ServiceMessageLogger logger, ServiceMessageOutput output)
    {
      myLogger = logger;
      myOutput = output;
    }

    public void Dispose()
    {
      // Blocks are closed before the flush so their closing messages are among what FlushAndWait
      // waits for.
      myLogger.ClosePendingBlocks();
      myOutput.FlushAndWait();
    }
  }
}
