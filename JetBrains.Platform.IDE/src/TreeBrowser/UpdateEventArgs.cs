/*
 * Carries a fixed update kind and an immediacy flag to update handlers; the debugger steps over
 * its members instead of into them.
 */
using System;

namespace JetBrains.IDE.TreeBrowser
{
  [System.Diagnostics.DebuggerStepThrough]
  public class UpdateEventArgs : EventArgs
  {
    private readonly UpdateKind myKind;
    private readonly bool myImmediate;

    public UpdateEventArgs(UpdateKind kind, bool immediate)
    {
      myKind = kind;
      myImmediate = immediate;
    }

    public bool Immediate
    {
      get { return myImmediate; }
    }

    public UpdateKind Kind
    {
      get { return myKind; }
    }
  }
}
