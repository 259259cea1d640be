/*
 * Carries a flow id and a START or FINISH action; DoLogging flushes the log filter's stack first,
 * then tells the flow reporter that the flow started or finished.
 */
using System;
using JetBrains.BuildServer.CommonLoggers;
using log4net;

namespace JetBrains.BuildServer.MSBuildLoggers
{
  [Serializable]
  public enum FlowAction
  {
    START,
    FINISH
  }

  [Serializable]
  public class FlowEvent: SyneLioCustomLogBuildEventArgs
  {
    private readonly string myNewFlowId;
    private readonly FlowAction myAction;

    public FlowEvent(string newFlowId, FlowAction action)
    {
      myNewFlowId = newFlowId;
      myAction = action;
    }

    public override void DoLogging(IServiceProvider services)
    {
      services.GetService<Logging.IMSBuildLogFilter>().FlushStack();

      var flowReporter = services.GetService<IFlowReporter>();

      switch (myAction)
      {
        case FlowAction.START:
          flowReporter.FlowStarted(myNewFlowId);
          break;
        case FlowAction.FINISH:
          flowReporter.FlowFinished(myNewFlowId);
          break;
        // This case is reached only by a value cast from outside START and FINISH; it is logged as
        // an error through log4net instead of being thrown.
        default:
          var log = LogManager.GetLogger(GetType());
          log.Error("Unknown action: " + myAction);
          break;
      }
    }
  }
}
