using System;

namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// The mask of <see cref="HDITEM"/>: which fields are read or filled.
  /// </summary>
  [Flags]
  public enum HeaderItemMask : uint
  {
    HDI_WIDTH = 0x0001,
    HDI_TEXT = 0x0002,
    HDI_FORMAT = 0x0004,
    HDI_LPARAM = 0x0008,
    HDI_BITMAP = 0x0010,
    HDI_IMAGE = 0x0020,
    HDI_ORDER = 0x0080,
  }

  /// <summary>
  /// The fmt of <see cref="HDITEM"/>.
  /// </summary>
  [Flags]
  public enum HeaderItemFlag
  {
    HDF_LEFT = 0x0000,
    HDF_RIGHT = 0x0001,
    HDF_CENTER = 0x0002,
    HDF_SORTDOWN = 0x0200,
    HDF_SORTUP = 0x0400,
  }
}
