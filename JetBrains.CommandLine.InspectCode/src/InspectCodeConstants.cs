/*
 * Holds the product names printed to the console and reported by the descriptor, plus an async
 * behavior flag.
 */
namespace JetBrains.CommandLine.InspectCode
{
  public static class InspectCodeConstants
  {
    public const string PRODUCT_FULL_NAME = "JetBrains InspectCode for .NET";
    public const string PRODUCT_NAME = "InspectCode";

    public const bool ASYNC_BEHAVIOR_PROHIBITED = false;
  }
}
