/*
 * Holds text that DoLogging emits as a NORMAL progress message via ITextMessage, stamped with
 * DateTime.Now at the time of that call rather than at construction.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Messages;

namespace JetBrains.BuildServer.MSBuildLoggers
{
  [Serializable]
  public class LogProgressMessage : SyneLioCustomLogBuildEventArgs
  {
    private readonly string myText;

    public LogProgressMessage(string text)
    {
      myText = text;
    }

    public override void DoLogging(IServiceProvider services)
    {
      services.GetService<ITextMessage>().ProgressMessage(DateTime.Now, myText, Status.NORMAL);
    }
  }
}
