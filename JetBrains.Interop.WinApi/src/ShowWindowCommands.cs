namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// The nCmdShow values of ShowWindow.
  /// </summary>
  public enum ShowWindowCommands
  {
    SW_SHOWNORMAL = 1,
    SW_SHOW = 5,
  }
}
