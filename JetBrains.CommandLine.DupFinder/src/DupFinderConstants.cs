/*
 * Holds the tool's full and short display names as string constants.
 */
namespace JetBrains.CommandLine.DupFinder
{
  public static class DupFinderConstants
  {
    public const string PRODUCT_FULL_NAME = "JetBrains Duplicates Finder for .NET";
    public const string PRODUCT_NAME = "dupFinder";
  }
}
