/*
 * Holds two classification names as constants, used as the two ends of a priority range.
 */
namespace JetBrains.VsIntegration.DevTen.Markup
{
  public static class ClassificationPriorityRange
  {
    public const string Before = "MarkerPlaceHolder";
    public const string After = "Formal Language Priority";
  }
}
