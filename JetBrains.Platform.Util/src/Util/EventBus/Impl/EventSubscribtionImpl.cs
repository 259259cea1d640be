/*
 * Pairs one subscriber's handler with the execution mode that decides where and when it runs. Both
 * Invoke forms go through that mode. The untyped form first casts the argument to T, so an
 * argument of another type throws InvalidCastException. Dispose calls the removal callback at most
 * once, because it clears the callback after the first call.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.Util.EventBus.Execution;

namespace JetBrains.Util.EventBus.Impl
{
  public sealed class EventSubscribtionImpl<T> : IEventSubscribtion<T>
  {
    public EventSubscribtionImpl(Action<EventId, T> action, ExecutionMode executionMode,
                                 Action<EventSubscribtionImpl<T>> disposed)
    {
      if (action == null) throw new ArgumentNullException("action");
      if (executionMode == null) throw new ArgumentNullException("executionMode");
      myAction = action;
      myExecutionMode = executionMode;
      myDisposed = disposed;
    }

    private readonly Action<EventId, T> myAction;
    private readonly ExecutionMode myExecutionMode;
    private Action<EventSubscribtionImpl<T>> myDisposed;

    #region Implementation of IEventSubscribtion<T>

    [System.Diagnostics.DebuggerStepThrough]
    public void Invoke(EventId eventId, T eventArgs)
    {
      myExecutionMode.Execute(myAction, eventId, eventArgs);
    }

    #endregion

    #region Implementation of IDisposable

    public void Dispose()
    {
      if (myDisposed != null)
      {
        myDisposed(this);
        myDisposed = null;
      }
    }

    #endregion

    #region Implementation of IEventSubscribtion

    [System.Diagnostics.DebuggerStepThrough]
    void IEventSubscribtion.Invoke(EventId eventId, object eventArgs)
    {
      Invoke(eventId, (T) eventArgs);
    }

    #endregion
  }
}
