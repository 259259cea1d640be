/*
 * Holds a build number and, on DoLogging, passes it to SetBuildNumber of the build number service.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Messages;
using log4net;

namespace JetBrains.BuildServer.MSBuildLoggers
{
  [Serializable]
  public class LogBuildNumber : SyneLioCustomLogBuildEventArgs
  {
    private readonly string myBuildNumber;

    public LogBuildNumber(string buildNumber)
    {
      myBuildNumber = buildNumber;
    }

    public override void DoLogging(IServiceProvider services)
    {
      // The debug line is written before the service call.
      LogManager.GetLogger(GetType()).DebugFormat("Setting build number to {0}", myBuildNumber);
      services.GetService<IReportBuildNumberServiceMessage>().SetBuildNumber(myBuildNumber);
    }
  }
}
