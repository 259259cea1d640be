using System;
using JetBrains.Container;

namespace JetBrains.BuildServer.CommonLoggers.Messages
{
  /// <summary>
  /// Where messages of one flow are written.
  /// </summary>
  public interface ILoggingContext
  {
    ITextMessage TextMessage { get; }

    /// <summary>
    /// A context for a new flow nested in this one, with its own container; disposing it finishes
    /// the flow.
    /// </summary>
    IExtensibleLoggingContext ForNewFlowId();
  }

  /// <summary>
  /// A logging context for one flow. Its container holds the message writers of the flow (all
  /// message interfaces, IFlushable, IFlowReporter), the context itself, and whatever components
  /// are added to it; other components are not looked up elsewhere.
  /// </summary>
  public interface IExtensibleLoggingContext : ILoggingContext, IDisposable
  {
    IContainer Container { get; }
    bool IsDisposed { get; }
  }
}
