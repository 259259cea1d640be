/*
 * Native event that stays signaled after Set until Reset is called explicitly.
 */
using System.Threading;

namespace JetBrains.Util.Concurrency
{
  public class NativeManualEvent : NativeEvent
  {
    public NativeManualEvent(bool initialState, string name)
      : base(initialState, EventResetMode.ManualReset, name)
    {
    }
  }
}
