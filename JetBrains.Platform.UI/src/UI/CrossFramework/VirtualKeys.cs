namespace JetBrains.UI.CrossFramework
{
  /// <summary>
  /// Virtual-key codes (winuser.h) as the integers the key state functions take.
  /// </summary>
  public static class VirtualKeys
  {
    public const int VK_LBUTTON = 0x01;
    public const int VK_RBUTTON = 0x02;
    public const int VK_MBUTTON = 0x04;
    public const int VK_SHIFT = 0x10;
    public const int VK_CONTROL = 0x11;
  }
}
