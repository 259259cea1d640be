/*
 * Formats a Guid as 36 upper-case hex characters in 8-4-4-4-12 groups with no braces, building
 * them in a stack buffer in the byte order of the Guid's byte array.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;

namespace JetBrains.Util
{
  public static class GuidExtensions
  {
    /// <summary>
    /// The GUID as upper-case hex digits in the registry's form without braces, e.g.
    /// <c>F8810EC1-6754-47FC-A15F-DFABD2E3FA90</c>.
    /// </summary>
    public static unsafe string ToUpperString(this Guid guid)
    {
      // Example: the first group F8810EC1 is read from bytes 3, 2, 1, 0, since ToByteArray yields
      // them as C1, 0E, 81, F8.
      byte[] b = guid.ToByteArray();
      // 36 is 32 hex digits plus 4 dashes; offset ends at exactly 36.
      char* chars = stackalloc char[36];
      int offset = 0;
      // The first three groups are stored little-endian; the last eight bytes in order.
      offset = HexsToChars(chars, offset, b[3], b[2]);
      offset = HexsToChars(chars, offset, b[1], b[0]);
      chars[offset++] = '-';
      offset = HexsToChars(chars, offset, b[5], b[4]);
      chars[offset++] = '-';
      offset = HexsToChars(chars, offset, b[7], b[6]);
      chars[offset++] = '-';
      offset = HexsToChars(chars, offset, b[8], b[9]);
      chars[offset++] = '-';
      offset = HexsToChars(chars, offset, b[10], b[11]);
      offset = HexsToChars(chars, offset, b[12], b[13]);
      offset = HexsToChars(chars, offset, b[14], b[15]);
      return new string(chars, 0, offset);
    }

    private static unsafe int HexsToChars(char* guidChars, int offset, int a, int b)
    {
      // Writes two bytes as four digits, high nibble first; a=0xF8 and b=0x81 give "F881".
      guidChars[offset++] = HexToChar(a >> 4);
      guidChars[offset++] = HexToChar(a);
      guidChars[offset++] = HexToChar(b >> 4);
      guidChars[offset++] = HexToChar(b);
      return offset;
    }

    private static char HexToChar(int a)
    {
      // Only the low nibble is kept. Values 0-9 map to '0'+a (0x30), and 10-15 map to 'A'+a-10
      // (0x41), so 12 gives 'C'.
      a &= 0xf;
      return (char)(a > 9 ? a - 10 + 0x41 : a + 0x30);
    }
  }
}
