/*
 * Exception that carries only a message and adds no other state.
 */
using System;
using JetBrains.Threading;
using JetBrains.Util.Extension;

namespace JetBrains.Util.EventBus.Impl
{
  public class EventBusException : Exception
  {
    public EventBusException(string message) : base(message) { }
  }
}
