using System;

namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// The word-splitting macros of windef.h over message parameters.
  /// </summary>
  public static class Macros
  {
    /// <summary>
    /// The low-order 16 bits, unsigned.
    /// </summary>
    public static int LOWORD(IntPtr value)
    {
      return unchecked((int)value.ToInt64()) & 0xFFFF;
    }
  }
}
