/*
 * Context returned for a start/finish pair. Disposing it raises the finish event on the wrapped
 * context, and the argument factory is called only then, so the arguments reflect the state at the
 * end. Invoke and InvokeStartFinish go straight to the wrapped context, so nested pairs use the
 * same bus.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Util.EventBus.Impl
{
  public class EventSubContextImpl<TEventArgs> : IEventContext
  {
    public EventSubContextImpl([NotNull] IEventContext context, [NotNull] EventId<TEventArgs> finishEventId,
                               [NotNull] Func<TEventArgs> fnishArgs)
    {
      if (context == null) throw new ArgumentNullException("context");
      if (finishEventId == null) throw new ArgumentNullException("finishEventId");
      if (fnishArgs == null) throw new ArgumentNullException("fnishArgs");
      myContext = context;
      myFinishEventId = finishEventId;
      myFnishArgs = fnishArgs;
    }

    #region Implementation of IDisposable

    public void Dispose()
    {
      // Each call to Dispose raises the finish event and calls the factory again.
      myContext.Invoke(myFinishEventId, myFnishArgs());
    }

    public void Invoke<T>(EventId<T> eventId, T args)
    {
      myContext.Invoke(eventId, args);
    }

    public IEventContext InvokeStartFinish<TStartArgs, TFinishArgs>(EventId<TStartArgs> startEventId,
                                                                    EventId<TFinishArgs> finishEventId, TStartArgs args,
                                                                    Func<TFinishArgs> finishArgs)
    {
      return myContext.InvokeStartFinish(startEventId, finishEventId, args, finishArgs);
    }

    #endregion

    private readonly IEventContext myContext;
    private readonly EventId<TEventArgs> myFinishEventId;
    private readonly Func<TEventArgs> myFnishArgs;
  }
}
