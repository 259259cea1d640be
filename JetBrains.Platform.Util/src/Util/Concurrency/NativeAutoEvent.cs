/*
 * Native event that resets itself as soon as a wait on it succeeds.
 */
using System.Threading;

namespace JetBrains.Util.Concurrency
{
  public class NativeAutoEvent : NativeEvent
  {
    public NativeAutoEvent(bool initialState, string name) : base(initialState, EventResetMode.AutoReset, name)
    {
    }
  }
}
