namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// Window message codes with their winuser.h values. OCM_ codes are reflected messages: OCM__BASE (WM_USER + 0x1C00) plus the message.
  /// </summary>
  public enum WindowsMessages : uint
  {
    WM_NULL = 0x0000,
    WM_CREATE = 0x0001,
    WM_MOVE = 0x0003,
    WM_SIZE = 0x0005,
    WM_SETFOCUS = 0x0007,
    WM_KILLFOCUS = 0x0008,
    WM_SETREDRAW = 0x000B,
    WM_CLOSE = 0x0010,
    WM_ERASEBKGND = 0x0014,
    WM_MOUSEACTIVATE = 0x0021,
    WM_WINDOWPOSCHANGING = 0x0046,
    WM_WINDOWPOSCHANGED = 0x0047,
    WM_CONTEXTMENU = 0x007B,
    WM_HSCROLL = 0x0114,
    WM_VSCROLL = 0x0115,
    WM_MOUSEMOVE = 0x0200,
    WM_PARENTNOTIFY = 0x0210,
    WM_ENTERMENULOOP = 0x0211,
    WM_EXITMENULOOP = 0x0212,
    WM_SIZING = 0x0214,
    WM_MOUSELEAVE = 0x02A3,
    WM_PRINT = 0x0317,
    WM_USER = 0x0400,
    OCM_PARENTNOTIFY = 0x2000 + WM_PARENTNOTIFY,
  }

  /// <summary>
  /// The lParam drawing options of WM_PRINT.
  /// </summary>
  [System.Flags]
  public enum WindowsMessageFlags : uint
  {
    PRF_CHECKVISIBLE = 0x00000001,
    PRF_NONCLIENT = 0x00000002,
    PRF_CLIENT = 0x00000004,
    PRF_ERASEBKGND = 0x00000008,
    PRF_CHILDREN = 0x00000010,
    PRF_OWNED = 0x00000020,
  }
}
