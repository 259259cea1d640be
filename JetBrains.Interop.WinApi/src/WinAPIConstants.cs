namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// Win32 constants under their SDK names, typed for the declarations that take them.
  /// </summary>
  public static class WinAPIConstants
  {
    /// <summary>
    /// SetWindowLongPtr index of a top-level window's owner.
    /// </summary>
    public const GetWindowLongOffsets GWLP_HWNDPARENT = (GetWindowLongOffsets) (-8);

    public const uint GA_PARENT = (uint) GetAncestorFlags.GA_PARENT;
    public const uint GA_ROOT = (uint) GetAncestorFlags.GA_ROOT;

    public const ShowWindowCommands SW_SHOWNORMAL = ShowWindowCommands.SW_SHOWNORMAL;
  }
}
