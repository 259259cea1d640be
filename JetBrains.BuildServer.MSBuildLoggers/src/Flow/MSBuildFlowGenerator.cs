/*
 * Hands out flow ids for an MSBuild task. Each generated id is a fresh GUID whose construction
 * logs a flow START through the task and whose disposal logs the matching FINISH, so callers wrap
 * a unit of work in a using block. Nested flows come from the inner GenerateFlowId, which passes
 * this flow's id along with a new GUID.
 */
namespace JetBrains.BuildServer.MSBuildLoggers.Flow
{
  using System;
  using JetBrains.BuildServer.CommonLoggers;
  using JetBrains.BuildServer.CommonLoggers.Impl;
  using JetBrains.Container;

  [ComponentImplementation, ComponentIncludeConfiguration(new[] { "msbuild-task" })]
  public class MSBuildFlowGenerator : IFlowIdGenerator
  {
    private readonly SyneLioTaskBase myTask;
    private readonly IFlowInfoLogger myLogger;

    public MSBuildFlowGenerator(SyneLioTaskBase task, IFlowInfoLogger logger)
    {
      myTask = task;
      myLogger = logger;
    }

    public IDisposableFlowId GenerateFlowId()
    {
      return new DisposableFlowId(myTask, myLogger);
    }

    private class DisposableFlowId : IDisposableFlowId
    {
      private readonly IFlowInfoLogger myLogger;
      private readonly SyneLioTaskBase myTask;

      /// <summary>
      /// Assigned once per instance, so the START and FINISH events carry the same id.
      /// </summary>
      private readonly String myFlowId = Guid.NewGuid().ToString();


      public DisposableFlowId(SyneLioTaskBase task, IFlowInfoLogger logger)
      {
        myTask = task;
        myLogger = logger;
        myTask.LogCustomAction(new FlowEvent(FlowId, FlowAction.START));
      }

      public string FlowId
      {
        get { return myFlowId; }
      }

      public IDisposableFlowId GenerateFlowId()
      {
        return new DisposableFlow(myLogger, Guid.NewGuid().ToString(), FlowId);
      }

      public void Dispose()
      {
        myTask.LogCustomAction(new FlowEvent(FlowId, FlowAction.FINISH));
      }
    }
  }
}
