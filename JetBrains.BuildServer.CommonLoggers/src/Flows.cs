using System;

namespace JetBrains.BuildServer.CommonLoggers
{
  /// <summary>
  /// A flow is one strand of messages (for instance one project built in parallel with others);
  /// every message carries the id of its flow, so the server can tell interleaved strands apart.
  /// </summary>
  public interface IFlowIdGenerator
  {
    /// <summary>
    /// Starts a new flow; disposing the result finishes it.
    /// </summary>
    IDisposableFlowId GenerateFlowId();
  }

  public interface IDisposableFlowId : IDisposable
  {
    string FlowId { get; }

    /// <summary>
    /// Starts a flow nested in this one.
    /// </summary>
    IDisposableFlowId GenerateFlowId();
  }

  /// <summary>
  /// Writes the start and the end of a flow.
  /// </summary>
  public interface IFlowInfoLogger
  {
    void FlowStarted(string flowId, string parentFlowId);
    void FlowFinished(string flowId);
  }

  /// <summary>
  /// Reports flows started elsewhere (for instance by a task) as nested in the reporter's flow.
  /// </summary>
  public interface IFlowReporter
  {
    void FlowStarted(string flowId);
    void FlowFinished(string flowId);
  }
}
