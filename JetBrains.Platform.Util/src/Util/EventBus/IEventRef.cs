/*
 * Declares how handlers subscribe to an event through four overloads, which differ in whether the
 * handler also receives the EventId and whether an ExecutionMode is passed.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.Util.EventBus.Execution;

namespace JetBrains.Util.EventBus
{
  /// <summary>
  /// Subscribes handlers to an event for a lifetime.
  /// </summary>
  public interface IEventRef<TEventArgs>
  {
    void Subscribe(Lifetime lifetime, Action<TEventArgs> handler);
    void Subscribe(Lifetime lifetime, Action<EventId, TEventArgs> handler);
    void Subscribe(Lifetime lifetime, ExecutionMode mode, Action<TEventArgs> handler);
    void Subscribe(Lifetime lifetime, ExecutionMode mode, Action<EventId, TEventArgs> handler);
  }
}
