/*
 * Holds NUnit category names shared by test fixtures, such as the stack-trace tests.
 */
namespace JetBrains.Util
{
  public class TestCategories
  {
    public const string StackTraces = "StackTraces";
  }
}
