using System;

namespace JetBrains.Interop.WinApi
{
  public static class WinDef
  {
    /// <summary>
    /// The handle value (-1) that CreateFile, CreateToolhelp32Snapshot and the like return on failure.
    /// </summary>
    public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    /// <summary>
    /// The largest timer interval, in milliseconds, that SetTimer accepts (0x7FFFFFFF).
    /// </summary>
    public const int USER_TIMER_MAXIMUM = 0x7FFFFFFF;

    /// <summary>
    /// The fdwInit flag of CreateDIBitmap: initialize the bitmap with the given bits.
    /// </summary>
    public const uint CBM_INIT = 0x04;

    /// <summary>
    /// The size in bytes of a VARIANT: 16 in a 32-bit process, 24 in a 64-bit one (its union holds two pointers there).
    /// </summary>
    public static readonly int SizeOfVariant = IntPtr.Size == 8 ? 24 : 16;
  }
}
