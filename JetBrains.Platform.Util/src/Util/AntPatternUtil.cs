/*
 * Turns Ant-style path patterns into a flat list of per-segment Wildcard matchers, and matches
 * single file names through PathWildcard. ParsePattern normalizes the pattern, splits it on '/'
 * and emits one Wildcard per plain segment. Every '**' becomes a null entry, and any text around
 * it becomes extra star-padded Wildcards. Afterwards each '..' cancels the entry before it, and
 * then '.' entries are dropped.
 */
using System;
using System.Collections.Generic;

using JetBrains.Annotations;

namespace JetBrains.Util
{
  public class AntPatternUtil
  {
    private static string NormalizePatternString([NotNull] string pattern)
    {
      pattern = pattern.Trim();
      pattern = pattern.Replace('\\', '/');
      pattern = StringUtil.FullReplace(pattern, "//", "/");
      pattern = StringUtil.FullReplace(pattern, "***", "**");
      pattern = StringUtil.FullReplace(pattern, "**/**", "**");
      return pattern;
    }

    public static bool IsFileNameMatch([NotNull] string pattern, [NotNull] string name)
    {
      return new PathWildcard(pattern, false).Matches(name);
    }

    [NotNull]
    public static Wildcard[] ParsePattern([NotNull] string pattern, bool caseSensitive)
    {
      pattern = NormalizePatternString(pattern);
      // A pattern that is blank after normalization gives an empty array rather than a single
      // empty-segment Wildcard.
      if (pattern.Length == 0)
        return EmptyArray<Wildcard>.Instance;

      List<Wildcard> result = new List<Wildcard>();
      foreach (string subpattern in pattern.Split('/'))
      {
        int doubleStarPos = subpattern.IndexOf("**", StringComparison.InvariantCulture); // "**" always comes as whole, no need to check before and after
        if (doubleStarPos < 0)
        {
          result.Add(new Wildcard(subpattern, caseSensitive));
        }
        else
        {
          if (doubleStarPos > 0)
            result.Add(new Wildcard(subpattern.Substring(0, doubleStarPos) + "*", caseSensitive));

          // Example: "ab**cd**ef" yields "ab*", null, "*cd*", null, "*ef". The prefix is added
          // above, each gap between '**' pairs gets stars on both sides, and the tail gets a
          // leading star.
          int delimiterPos = doubleStarPos;
          while (doubleStarPos >= 0)
          {
            if (doubleStarPos - delimiterPos > 0)
              result.Add(new Wildcard("*" + subpattern.Substring(delimiterPos, doubleStarPos - delimiterPos) + "*", caseSensitive));
            // A null entry stands for a '**' segment.
            result.Add(null);
            delimiterPos = doubleStarPos + 2;
            doubleStarPos = subpattern.IndexOf("**", delimiterPos);
          }

          if (delimiterPos < subpattern.Length)
            result.Add(new Wildcard("*" + subpattern.Substring(delimiterPos), caseSensitive));
        }
      }

      // Dot segments are resolved after splitting, so '..' is matched against its preceding entry,
      // whether that entry is a Wildcard or a null.
      RemoveTwoDots(result);
      RemoveOneDot(result);

      return result.ToArray();
    }

    /// <summary>
    /// Removes '.' entries but stops before the last element, so a trailing '.' stays: [".", "a",
    /// "."] becomes ["a", "."].
    /// </summary>
    private static void RemoveOneDot([NotNull] List<Wildcard> wildcards)
    {
      for (int i = 0; i < wildcards.Count - 1; )
      {
        if (wildcards[i] != null && wildcards[i].Pattern == ".")
          wildcards.RemoveAt(i);
        else
          i++;
      }
    }

    /// <summary>
    /// When entry i+1 is '..', entries i and i+1 are both removed, and i steps back so the previous
    /// entry can pair with a following '..'. Example: ["a", "b", "..", ".."] becomes ["a", ".."]
    /// and then []. Any '..' left at the front, as in ["..", "a"], is then stripped.
    /// </summary>
    private static void RemoveTwoDots([NotNull] List<Wildcard> wildcards)
    {
      for (int i = 0; i < wildcards.Count - 1; )
      {
        if (wildcards[i + 1] != null && wildcards[i + 1].Pattern == "..")
        {
          wildcards.RemoveAt(i);
          wildcards.RemoveAt(i);
          // if i > 0 then reuse the pair (i - 1, i), otherwise remove the possible leading ".."
          if (i > 0)
            i--;
        }
        else
          i++;
      }

      while (!CollectionUtil.IsEmpty(wildcards) && wildcards[0] != null && wildcards[0].Pattern == "..")
        wildcards.RemoveAt(0);
    }
  }
}
