using System;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// English noun forms for messages with counts.
  /// </summary>
  public static class NounUtil
  {
    /// <summary>
    /// The plural by the regular rules: "box" gives "boxes", "entry" gives "entries", "file" gives "files".
    /// </summary>
    [NotNull]
    public static string GetPlural([NotNull] string noun)
    {
      if (noun == null) throw new ArgumentNullException("noun");
      if (noun.Length == 0) return noun;
      var lower = noun.ToLowerInvariant();
      if (lower.EndsWith("s") || lower.EndsWith("x") || lower.EndsWith("z") || lower.EndsWith("ch") || lower.EndsWith("sh"))
        return noun + "es";
      if (lower.Length > 1 && lower.EndsWith("y") && "aeiou".IndexOf(lower[lower.Length - 2]) < 0)
        return noun.Substring(0, noun.Length - 1) + "ies";
      return noun + "s";
    }

    /// <summary>
    /// The noun for a count: singular for one, plural otherwise.
    /// </summary>
    [NotNull]
    public static string ToPluralOrSingular([NotNull] string noun, int count)
    {
      return count == 1 || count == -1 ? noun : GetPlural(noun);
    }
  }
}
