namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// The system's predefined cursors (the resource ids of user32's cursors), for
  /// <see cref="Win32Declarations.LoadCursor(StockCursors)"/> and <see cref="User32Dll.LoadCursorW"/>. The
  /// CUR_ARROW_ ones are the wheel-scrolling cursors (up-down, left-right, all ways, then north, south, west, east,
  /// north-west, north-east, south-west, south-east, and the arrow with the CD).
  /// </summary>
  public enum StockCursors
  {
    IDC_ARROW = 32512,
    IDC_IBEAM = 32513,
    IDC_WAIT = 32514,
    IDC_CROSS = 32515,
    IDC_UPARROW = 32516,
    IDC_PEN = 32631,
    IDC_SIZENWSE = 32642,
    IDC_SIZENESW = 32643,
    IDC_SIZEWE = 32644,
    IDC_SIZENS = 32645,
    IDC_SIZEALL = 32646,
    IDC_NO = 32648,
    IDC_HAND = 32649,
    IDC_APPSTARTING = 32650,
    IDC_HELP = 32651,
    CUR_ARROW_01 = 32652,
    CUR_ARROW_02 = 32653,
    CUR_ARROW_03 = 32654,
    CUR_ARROW_04 = 32655,
    CUR_ARROW_05 = 32656,
    CUR_ARROW_06 = 32657,
    CUR_ARROW_07 = 32658,
    CUR_ARROW_08 = 32659,
    CUR_ARROW_09 = 32660,
    CUR_ARROW_10 = 32661,
    CUR_ARROW_11 = 32662,
    CUR_ARROW_12 = 32663,
  }
}
