/*
 * Percent-encodes a string by turning it into bytes with the given encoding and writing each
 * unsafe byte as %XX in uppercase hex, while safe bytes are decoded back one at a time.
 */
using System.Text;

namespace JetBrains.Util
{
  public static class UrlUtil
  {
    public static string Encode(string s, Encoding encoding)
    {
      StringBuilder urlBuilder = new StringBuilder(s.Length);
      byte[] bytes = encoding.GetBytes(s);
      for (int i = 0; i < bytes.Length; ++i)
      {
        byte b = bytes[i];
        if (IsUnsafe(b))
          urlBuilder.AppendFormat("%{0:X2}", b);
        else
          urlBuilder.Append(encoding.GetString(bytes, i, 1));
      }
      return urlBuilder.ToString();
    }

    public static bool IsUnsafe(byte b)
    {
      // Only ASCII digits and letters count as safe, so a space (32) becomes %20 and '-' (45)
      // becomes %2D.
      return (b >= 0 && b <= 31) || (b >= 32 && b <= 47) ||
                      (b >= 58 && b <= 64) ||
                      (b >= 91 && b <= 96) ||
                      (b >= 123 && b <= 126) ||
                       b == 127 ||
                      (b >= 128);
    }
  }
}
