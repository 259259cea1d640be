namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// Virtual-key codes (winuser.h).
  /// </summary>
  public enum VirtualKey
  {
    VK_ESCAPE = 0x1B,
  }
}
