namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// The idHook of SetWindowsHookEx. The low-level hooks are global and need a module handle with thread id 0.
  /// </summary>
  public enum HookType
  {
    WH_CALLWNDPROCRET = 12,
    LowLevelKeyboardHook = 13,
    LowLevelMouseHook = 14,
  }
}
