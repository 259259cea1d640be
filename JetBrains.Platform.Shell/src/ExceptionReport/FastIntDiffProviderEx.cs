using JetBrains.Annotations;
using JetBrains.Util.Diff;

namespace JetBrains.Application.ExceptionReport
{
  public static class FastIntDiffProviderEx
  {
    /// <summary>
    /// How alike two sequences are, 0 to 100: their diff weighted by the similarity provider (see
    /// ExceptionStackTrace.GetSimilarity).
    /// </summary>
    public static double GetSimilarityFast([NotNull] this FastIntDiffProvider thіs, [NotNull] int[] oldItems, [NotNull] int[] newItems, [NotNull] ExceptionStackTrace.IWeightedSimilarityProvider similarityProvider)
    {
      return ExceptionStackTrace.GetSimilarity(thіs.Calc(oldItems, newItems), oldItems.Length, newItems.Length, similarityProvider);
    }
  }
}
