namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// Where in a window a point lies, as WM_NCHITTEST answers and WM_SETCURSOR passes in the low word of its lParam (the
  /// HT constants of winuser.h).
  /// </summary>
  public enum HitTestResult
  {
    /// <summary>In the client area.</summary>
    HTCLIENT = 1,
  }
}
