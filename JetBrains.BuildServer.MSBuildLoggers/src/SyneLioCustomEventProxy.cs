using System;
using Microsoft.Build.Framework;

namespace JetBrains.BuildServer.MSBuildLoggers
{
  /// <summary>
  /// Wraps a SyneLio log action as a CustomBuildEventArgs so it can travel through MSBuild's event
  /// pipeline and be replayed by a logger.
  /// </summary>
  [Serializable]
  public class SyneLioCustomEventProxy : CustomBuildEventArgs, ISyneLioCustomLogBuildEventArgs
  {
    private readonly ISyneLioCustomLogBuildEventArgs myArgs;
    public SyneLioCustomEventProxy(ISyneLioCustomLogBuildEventArgs args)
    {
      myArgs = args;
    }

    public void DoLogging(IServiceProvider services)
    {
      myArgs.DoLogging(services);
    }
  }
}
