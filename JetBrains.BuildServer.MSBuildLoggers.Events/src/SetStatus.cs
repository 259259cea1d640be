/*
 * Pairs a ServiceMessageBuildStatus with text and, on DoLogging, forwards both to SetStatus of the
 * build status service, so each call sets one status.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Messages;

namespace JetBrains.BuildServer.MSBuildLoggers
{
  [Serializable]
  public class SetStatus : SyneLioCustomLogBuildEventArgs
  {
    private readonly ServiceMessageBuildStatus myStatus;
    private readonly string myText;

    public SetStatus(ServiceMessageBuildStatus status, string text)
    {
      myStatus = status;
      myText = text;
    }

    public override void DoLogging(IServiceProvider services)
    {
      services.GetService<IBuildStatusServiceMessage>().SetStatus(myStatus, myText);
    }
  }
}
