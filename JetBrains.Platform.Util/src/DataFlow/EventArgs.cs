/*
 * Event arguments carrying a single typed value, passed to the constructor and exposed through
 * Value.
 */
using System;
using System.Diagnostics;

namespace JetBrains.DataFlow
{
  [DebuggerStepThrough]
  public class EventArgs<TValue> : EventArgs
  {
    protected TValue myValue;

    public EventArgs(TValue value)
    {
      myValue = value;
    }

    public TValue Value
    {
      get { return myValue; }
    }
  }
}
