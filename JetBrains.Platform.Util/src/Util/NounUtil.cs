using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// English noun forms for messages with counts.
  /// </summary>
  public static class NounUtil
  {
    private static readonly Dictionary<string, string> ourIrregularPlurals = new Dictionary<string, string>
      {
        {"child", "children"}, {"person", "people"}, {"man", "men"}, {"woman", "women"}, {"foot", "feet"},
        {"tooth", "teeth"}, {"goose", "geese"}, {"mouse", "mice"}, {"ox", "oxen"}
      };

    /// <summary>
    /// The plural: irregular nouns from a table ("child" gives "children"), the rest by the regular rules: "box" gives "boxes",
    /// "entry" gives "entries", "file" gives "files".
    /// </summary>
    [NotNull]
    public static string GetPlural([NotNull] string noun)
    {
      if (noun == null) throw new ArgumentNullException("noun");
      if (noun.Length == 0) return noun;
      var lower = noun.ToLowerInvariant();
      string irregular;
      // Irregular nouns keep the case of the noun's first letter: "Child" gives "Children".
      if (ourIrregularPlurals.TryGetValue(lower, out irregular))
        return noun.Substring(0, 1) + irregular.Substring(1);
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
