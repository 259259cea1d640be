/*
 * Holds the caller's array of file paths, stored by reference, and on DoLogging passes it to
 * UploadArtifactsFromFiles of the publish artifacts service.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Messages;

namespace JetBrains.BuildServer.MSBuildLoggers
{
  [Serializable]
  public class PublishArtifacts : SyneLioCustomLogBuildEventArgs
  {
    private readonly string[] myFiles;

    public PublishArtifacts(string[] files)
    {
      myFiles = files;
    }

    public override void DoLogging(IServiceProvider services)
    {
      services.GetService<IPublishArtifactsServiceMessage>().UploadArtifactsFromFiles(myFiles);
    }
  }
}
