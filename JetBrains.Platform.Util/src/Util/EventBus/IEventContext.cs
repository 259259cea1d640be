using System;

namespace JetBrains.Util.EventBus
{
  /// <summary>
  /// Raises events; disposing a context got from InvokeStartFinish raises its finish event.
  /// </summary>
  public interface IEventContext : IDisposable
  {
    void Invoke<T>(EventId<T> eventId, T args);

    IEventContext InvokeStartFinish<TStartArgs, TFinishArgs>(EventId<TStartArgs> startEventId,
                                                             EventId<TFinishArgs> finishEventId, TStartArgs args,
                                                             Func<TFinishArgs> finishArgs);
  }
}
