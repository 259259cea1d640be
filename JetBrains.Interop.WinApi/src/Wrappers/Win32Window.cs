using System;
using System.Windows.Forms;

namespace JetBrains.Interop.WinApi.Wrappers
{
  /// <summary>
  /// Presents a raw window handle as an <see cref="IWin32Window"/>.
  /// </summary>
  public class Win32Window : IWin32Window
  {
    private readonly IntPtr myHandle;

    public Win32Window(IntPtr handle)
    {
      myHandle = handle;
    }

    public unsafe Win32Window(void* handle)
      : this((IntPtr)handle)
    {
    }

    public IntPtr Handle
    {
      get { return myHandle; }
    }
  }
}
