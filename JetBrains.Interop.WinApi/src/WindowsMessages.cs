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
    WM_ACTIVATE = 0x0006,
    WM_SETFOCUS = 0x0007,
    WM_MOUSEWHEEL = 0x020A,
    WM_ACTIVATEAPP = 0x001C,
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
    WM_MOUSEFIRST = WM_MOUSEMOVE,
    WM_PARENTNOTIFY = 0x0210,
    WM_ENTERMENULOOP = 0x0211,
    WM_EXITMENULOOP = 0x0212,
    WM_SIZING = 0x0214,
    WM_MOUSELEAVE = 0x02A3,
    WM_PRINT = 0x0317,
    WM_USER = 0x0400,
    OCM_PARENTNOTIFY = 0x2000 + WM_PARENTNOTIFY,
    WM_PAINT = 0x000F,
    WM_KEYDOWN = 0x0100,
    WM_CHAR = 0x0102,
    WM_UNICHAR = 0x0109,
    CHAR = WM_CHAR,
    WM_SETCURSOR = 0x0020,
    WM_GETOBJECT = 0x003D,
    WM_NCHITTEST = 0x0084,
    WM_GETDLGCODE = 0x0087,
    WM_NCMOUSEMOVE = 0x00A0,
    WM_INPUT = 0x00FF,
    WM_LBUTTONDOWN = 0x0201,
    WM_LBUTTONUP = 0x0202,
    WM_LBUTTONDBLCLK = 0x0203,
    WM_RBUTTONDOWN = 0x0204,
    WM_RBUTTONUP = 0x0205,
    WM_RBUTTONDBLCLK = 0x0206,
    WM_MBUTTONDOWN = 0x0207,
    WM_MBUTTONUP = 0x0208,
    WM_MBUTTONDBLCLK = 0x0209,
    WM_XBUTTONDOWN = 0x020B,
    // The same messages without the prefix, as some callers name them.
    SETCURSOR = WM_SETCURSOR,
    GETOBJECT = WM_GETOBJECT,
    NCHITTEST = WM_NCHITTEST,
    GETDLGCODE = WM_GETDLGCODE,
    // Status bar control messages (commctrl.h): WM_USER based, and the common-control CCM_ ones.
    SB_SETPARTS = WM_USER + 4,
    SB_GETPARTS = WM_USER + 6,
    SB_GETBORDERS = WM_USER + 7,
    SB_SETMINHEIGHT = WM_USER + 8,
    SB_SIMPLE = WM_USER + 9,
    SB_GETRECT = WM_USER + 10,
    SB_ISSIMPLE = WM_USER + 14,
    SB_SETICON = WM_USER + 15,
    SB_SETTIPTEXTA = WM_USER + 16,
    SB_SETTIPTEXTW = WM_USER + 17,
    SB_GETTIPTEXTA = WM_USER + 18,
    SB_GETTIPTEXTW = WM_USER + 19,
    SB_GETICON = WM_USER + 20,
    SB_SETBKCOLOR = 0x2001,
    SB_SETUNICODEFORMAT = 0x2005,
    SB_GETUNICODEFORMAT = 0x2006,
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
