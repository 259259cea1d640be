/*
 * Carries a statistic key and a string value; DoLogging passes them in that order to
 * ReportStatisticValue, and the value is neither parsed nor checked here.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Messages;

namespace JetBrains.BuildServer.MSBuildLoggers
{
  [Serializable]
  public class ReportStatisticsValue : SyneLioCustomLogBuildEventArgs
  {
    private readonly string myKey;
    private readonly string myValue;

    public ReportStatisticsValue(string key, string value)
    {
      myKey = key;
      myValue = value;
    }

    public override void DoLogging(IServiceProvider services)
    {
      services.GetService<IReportBuildStatisticsServiceMessage>().ReportStatisticValue(myKey, myValue);
    }
  }
}
