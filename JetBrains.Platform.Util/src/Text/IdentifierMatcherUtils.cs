using System;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.Text
{
  public static class IdentifierMatcherUtils
  {
    /// <summary>
    /// How well the identifier matches, for sorting: lower is better. Each identifier character the
    /// filter does not cover adds 1, each filter character matched in the other case adds 100; an
    /// identifier that does not match scores int.MaxValue.
    /// </summary>
    public static int CalculateScore([NotNull] IdentifierMatcher matcher, [NotNull] string text)
    {
      if (matcher == null) throw new ArgumentNullException("matcher");
      var indices = matcher.MatchingIndicies(text);
      if (indices == null) return int.MaxValue;
      var list = indices.ToList();
      var caseMismatches = list.Count(index => matcher.Filter[index.FilterIndex] != text[index.TextIndex]);
      return caseMismatches * 100 + (text.Length - list.Count);
    }
  }
}
