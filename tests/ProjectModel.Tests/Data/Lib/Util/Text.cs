/*
 * Joins two strings in order, e.g. "Hello, " and "world".
 */
namespace Lib.Util
{
  public static class Text
  {
    public static string Join(string a, string b) { return a + b; }
  }
}
