/*
 * Holds a path and, on DoLogging, hands it unchanged to ImportReport of the
 * IImportMSTestsServiceMessage service; the path is not checked here.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Messages;

namespace JetBrains.BuildServer.MSBuildLoggers
{
  [Serializable]
  public class ImportReport : SyneLioCustomLogBuildEventArgs
  {
    private readonly string myPath;

    public ImportReport(string path)
    {
      myPath = path;
    }

    public override void DoLogging(IServiceProvider services)
    {
      services.GetService<IImportMSTestsServiceMessage>().ImportReport(myPath);
    }
  }
}
