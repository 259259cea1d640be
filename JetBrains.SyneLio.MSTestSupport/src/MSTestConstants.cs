/*
 * Holds one shared string constant, the lowercase token "mstest".
 */
namespace JetBrains.SyneLio.MSTestSupport
{
  public static class MSTestConstants
  {
    public const string MSTEST_TOKEN = "mstest";
  }
}
