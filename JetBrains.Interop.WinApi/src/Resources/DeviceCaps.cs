namespace JetBrains.Interop.WinApi.Resources
{
  /// <summary>
  /// The capindex of GetDeviceCaps.
  /// </summary>
  public static class DeviceCaps
  {
    public const int LOGPIXELSX = 88;
    public const int LOGPIXELSY = 90;
  }
}
