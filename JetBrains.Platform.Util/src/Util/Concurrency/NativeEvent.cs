/*
 * Wraps a Win32 event object created through CreateEvent and owns its handle until Dispose closes
 * it. Subclasses pick the reset mode, and Set, Reset and WaitOne call straight into kernel32. Any
 * failure reported by the native call is turned into an ApplicationException.
 */
using System.Threading;

namespace JetBrains.Util.Concurrency
{
  using System;
  using System.Runtime.InteropServices;

  public abstract class NativeEvent : IDisposable
  {
    [DllImport("kernel32.dll", EntryPoint = "CreateEvent")]
    private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

    [DllImport("kernel32.dll", EntryPoint = "SetEvent")]
    private static extern bool SetEvent(IntPtr hEvent);

    [DllImport("kernel32.dll", EntryPoint = "ResetEvent")]
    private static extern bool ResetEvent(IntPtr hEvent);

    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject")]
    private static extern uint WaitForSingleObject(IntPtr hEvent, int timeout);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern uint CloseHandle(IntPtr hEvent);

    private const uint INFINITE = 0xFFFFFFFF;
    const uint STATUS_ABANDONED_WAIT_0 = 0x00000080;
    const uint STATUS_WAIT_0 = 0x00000000;
    const uint WAIT_OBJECT_0 = STATUS_WAIT_0 + 0;
    const uint WAIT_ABANDONED = (STATUS_ABANDONED_WAIT_0 + 0);
    const uint WAIT_TIMEOUT = 258;
    const uint WAIT_FAILED = 0xffffffff;

    private readonly string myName;
    private IntPtr myNativeHandle;

    protected NativeEvent(bool initialState, EventResetMode mode, string name)
    {
      myName = name;
      // The handle is owned by this object and is closed only by Dispose.
      myNativeHandle = CreateEvent(IntPtr.Zero, mode == EventResetMode.ManualReset, initialState, null);
      if (myNativeHandle == IntPtr.Zero)
      {
        throw new ApplicationException("Failed to create an event");
      }
    }

    public void Dispose()
    {
      CloseHandle(myNativeHandle);
    }

    public void Set()
    {
      if (!NativeEvent.SetEvent(myNativeHandle))
      {
        throw new ApplicationException("SetEvent failed");
      }
    }

    public void Reset()
    {
      if (!ResetEvent(myNativeHandle))
      {
        throw new ApplicationException("ResetEvent failed");
      }
    }

    public bool IsSet()
    {
      uint waitRes = WaitForSingleObject(myNativeHandle, 0);
      // This is a wait with zero timeout, so for an auto-reset event a true result also consumes
      // the signal.
      return waitRes != WAIT_TIMEOUT;
    }

    public bool WaitOne(int timeout)
    {
      // A timeout of -1 has the same bits as INFINITE, so WaitOne() blocks without limit.
      uint waitRes = WaitForSingleObject(myNativeHandle, timeout);
      if (waitRes == WAIT_TIMEOUT)
        return false;
      if (waitRes == 0xFFFFFFFF)
        throw new ApplicationException("WaitForSingleObject failed");
      // Every result other than a timeout or a failure, including WAIT_ABANDONED, counts as
      // signaled.
      return true;
    }

    public void WaitOne()
    {
      WaitOne(-1);
    }
  }
}
