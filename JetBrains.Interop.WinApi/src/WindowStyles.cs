using System;

namespace JetBrains.Interop.WinApi
{
  [Flags]
  public enum WindowStyles : uint
  {
    WS_POPUP = 0x80000000,
    WS_CHILD = 0x40000000,
    WS_VISIBLE = 0x10000000,
  }

  /// <summary>
  /// Window class styles (the CS_ constants of winuser.h).
  /// </summary>
  [Flags]
  public enum CS : uint
  {
    VREDRAW = 0x0001,
    HREDRAW = 0x0002,
    DBLCLKS = 0x0008,
    OWNDC = 0x0020,
  }

  [Flags]
  public enum WindowExStyles : uint
  {
    WS_EX_NOPARENTNOTIFY = 0x00000004,
    WS_EX_TOPMOST = 0x00000008,
    WS_EX_TOOLWINDOW = 0x00000080,
    WS_EX_APPWINDOW = 0x00040000,
    WS_EX_LAYERED = 0x00080000,
    WS_EX_NOACTIVATE = 0x08000000,
  }

  /// <summary>
  /// The nIndex of GetWindowLongPtrW/SetWindowLongPtrW.
  /// </summary>
  public enum GetWindowLongOffsets
  {
    GWL_EXSTYLE = -20,
    GWL_STYLE = -16,
  }

  [Flags]
  public enum UpdateLayeredWindowFlags : uint
  {
    ULW_COLORKEY = 0x00000001,
    ULW_ALPHA = 0x00000002,
    ULW_OPAQUE = 0x00000004,
  }

  /// <summary>
  /// Raster operation codes of BitBlt, passed as its dwRop.
  /// </summary>
  public static class TernaryRasterOperation
  {
    public const uint SRCCOPY = 0x00CC0020;
  }

  /// <summary>
  /// Queue status flags for the dwWakeMask of MsgWaitForMultipleObjects; All is QS_ALLINPUT.
  /// </summary>
  [Flags]
  public enum QS : uint
  {
    All = 0x04FF,
  }
}
