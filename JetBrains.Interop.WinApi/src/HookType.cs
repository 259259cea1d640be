namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// The idHook of SetWindowsHookEx. The low-level hooks are global and need a module handle with thread id 0.
  /// </summary>
  public enum HookType
  {
    WH_KEYBOARD = 2,
    WH_GETMESSAGE = 3,
    WH_MOUSE = 7,
    WH_CALLWNDPROCRET = 12,
    LowLevelKeyboardHook = 13,
    LowLevelMouseHook = 14,
  }
}
