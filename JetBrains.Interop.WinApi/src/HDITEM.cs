/*
 * Mirrors the native header-control item record, so field order must match the Win32 layout; mask
 * selects which fields are read.
 */
using JetBrains.Util;

namespace JetBrains.Interop.WinApi
{
  [NoReorder]
  public struct HDITEM
  {
    public HeaderItemMask mask;
    public int cxy;
    public System.IntPtr pszText;
    public System.IntPtr hbm;
    public int cchTextMax;
    public HeaderItemFlag fmt;
    public System.IntPtr lParam;
    public int iImage;
    public int iOrder;
    public uint type;
    public System.IntPtr pvFilter;
  }
}
