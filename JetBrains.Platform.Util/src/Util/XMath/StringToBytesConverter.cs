/*
 * Encodes a string to bytes with UTF-16, UTF-8 or ASCII, or with Old, which turns each char into
 * exactly one byte.
 */
using System;
using System.Text;

namespace JetBrains.Util.XMath
{
  public static class StringToBytesConverter
  {
    public static byte[] Unicode(String s)
    {
      return Encoding.Unicode.GetBytes(s);
    }

    public static byte[] Utf8(String s)
    {
      return Encoding.UTF8.GetBytes(s);
    }

    public static byte[] Ascii(String s)
    {
      return Encoding.ASCII.GetBytes(s);
    }

    public static byte[] Old(String s)
    {
      var bytes = new byte[s.Length];

      for (int i = 0; i < s.Length; i++)
      {
        Char c = s[i];
        int n = c;
        // Keeps only the low 7 bits, e.g. 'é' (0xE9) becomes 0x69.
        bytes[i] = (byte)(n & 0x7f);
      }
      return bytes;
    }
  }
}
