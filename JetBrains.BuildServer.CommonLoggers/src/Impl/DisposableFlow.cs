using System;
using JetBrains.Container;

namespace JetBrains.BuildServer.CommonLoggers.Impl
{
  /// <summary>
  /// A started flow: the start is written when it is created, the end on the first Dispose.
  /// </summary>
  public class DisposableFlow : IDisposableFlowId
  {
    private readonly IFlowInfoLogger myLogger;
    private readonly string myFlowId;
    private bool myIsDisposed;

    public DisposableFlow(IFlowInfoLogger logger, string flowId, string parentFlowId)
    {
      myLogger = logger;
      myFlowId = flowId;
      myLogger.FlowStarted(flowId, parentFlowId);
    }

    public string FlowId
    {
      get { return myFlowId; }
    }

    public IDisposableFlowId GenerateFlowId()
    {
      return new DisposableFlow(myLogger, NewFlowId(), myFlowId);
    }

    public void Dispose()
    {
      lock (this)
      {
        if (myIsDisposed) return;
        myIsDisposed = true;
      }
      myLogger.FlowFinished(myFlowId);
    }

    /// <summary>
    /// Several processes may write to one build log, so ids are unique across processes.
    /// </summary>
    public static string NewFlowId()
    {
      return Guid.NewGuid().ToString();
    }
  }

  /// <summary>
  /// Starts new flows nested in the flow the agent runs this build step in. Not in MSBuild task
  /// containers, whose tasks start flows through the build engine's events instead.
  /// </summary>
  [ComponentImplementation, ComponentExcludeConfiguration("msbuild-task")]
  public class AgentFlowAwareFlowIdGeneratorImpl : IFlowIdGenerator
  {
    private readonly IFlowInfoLogger myLogger;
    private readonly ICurrentFlow myAgentFlow;

    public AgentFlowAwareFlowIdGeneratorImpl(IFlowInfoLogger logger, ICurrentFlow agentFlow)
    {
      myLogger = logger;
      myAgentFlow = agentFlow;
    }

    public IDisposableFlowId GenerateFlowId()
    {
      return new DisposableFlow(myLogger, DisposableFlow.NewFlowId(), myAgentFlow.FlowId);
    }
  }
}
