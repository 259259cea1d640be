/*
 * Creates a named Win32 auto-reset event through CreateEvent and exposes it as a WaitHandle. Other
 * handles created with the same name share one kernel object, and the kernel clears the event
 * after releasing a waiter. Set and Reset call the native functions on the wrapped handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace JetBrains.Util
{
  public class NamedAutoResetEvent : WaitHandle
  {
    public NamedAutoResetEvent(string name, bool initialState)
    {
      IntPtr h = CreateEvent(IntPtr.Zero, false, initialState, name);
      if (h == IntPtr.Zero)
        throw new ApplicationException(string.Format("Failed to create a named event with name '{0}'", name));
      // Passing true for ownsHandle makes the SafeWaitHandle close the native handle when the wait
      // handle is disposed.
      SafeWaitHandle = new SafeWaitHandle(h, true);
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr CreateEvent(
      IntPtr lpEventAttributes, bool bManualReset,
      bool bInitialState, string lpName);

    [DllImport("kernel32.dll")]
    private static extern bool ResetEvent(IntPtr hEvent);

    [DllImport("kernel32.dll")]
    private static extern bool SetEvent(IntPtr hEvent);

    public void Reset()
    {
      ResetEvent(SafeWaitHandle.DangerousGetHandle());
    }

    public void Set()
    {
      SetEvent(SafeWaitHandle.DangerousGetHandle());
    }
  }
}
