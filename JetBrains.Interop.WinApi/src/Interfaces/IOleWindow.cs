using System;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi.Interfaces
{
  /// <summary>
  /// An object that has a window; the methods stand in vtable order.
  /// </summary>
  [ComImport]
  [Guid("00000114-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IOleWindow
  {
    IntPtr GetWindow();
    void ContextSensitiveHelp(int fEnterMode);
  }
}
