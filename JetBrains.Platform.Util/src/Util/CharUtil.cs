/*
 * Checks whether a character is a hexadecimal digit (in either letter case) or an octal digit.
 */
namespace JetBrains.Util {
  public static class CharUtil {
    public static bool IsHexDigit(char c) {
      return ('0' <= c && c <= '9') || ('A' <= c && c <= 'F') || ('a' <= c && c <= 'f');
    }

    public static bool IsOctDigit(char c) {
      return ('0' <= c && c <= '7');
    }
  }
}
