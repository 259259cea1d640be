using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;

namespace JetBrains.Util
{
  /// <summary>
  /// Hex digit helpers writing uppercase ASCII digits into a caller-owned char buffer.
  /// </summary>
  public static class GuidExtensions
  {
    /// <summary>
    /// Writes four chars, high nibble first, with no bounds check, so the buffer needs room at
    /// offset..offset+3. For example, a=0xAB and b=0x01 give "AB01". Returns the offset just past
    /// them.
    /// </summary>
    private static unsafe int HexsToChars(char* guidChars, int offset, int a, int b)
    {
      guidChars[offset++] = HexToChar(a >> 4);
      guidChars[offset++] = HexToChar(a);
      guidChars[offset++] = HexToChar(b >> 4);
      guidChars[offset++] = HexToChar(b);
      return offset;
    }

    private static char HexToChar(int a)
    {
      // Only the low nibble counts, so a >> 4 on a byte yields its high digit.
      a &= 0xf;
      return (char)(a > 9 ? a - 10 + 0x41 : a + 0x30);
    }
  }
}
