using System;

namespace JetBrains.Interop.WinApi.Declarations.Constants
{
  /// <summary>
  /// The uFlags of SHGetFileInfoW.
  /// </summary>
  [Flags]
  public enum SHGetFileInfoFlags : uint
  {
    SHGFI_SMALLICON = 0x00000001,
    SHGFI_USEFILEATTRIBUTES = 0x00000010,
    SHGFI_ICON = 0x00000100,
  }
}
