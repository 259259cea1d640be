/*
 * Turns a NAnt-style file pattern into a fixed base directory plus a case-insensitive regular
 * expression over full paths. The constructor stores the pattern and calls ConvertPattern.
 * ConvertPattern moves the literal directory prefix before the first wildcard into the base path,
 * sets the recursive flag, and passes the rest to ToRegexPattern. MatchWith accepts a path only if
 * the base path is its prefix and the whole full path matches the regex.
 */
namespace JetBrains.ProjectModel
{
  using System.IO;
  using System.Text;
  using System.Text.RegularExpressions;

  using JetBrains.Util;
  using JetBrains.Util.NCover;

  /// <summary> Naant pattern. </summary>
  public class Pattern
  {
    private FileSystemPath myBasePath;
    private bool           myIsRecursive;
    private Regex          myRegex;

    private readonly string myOriginalPattern;

    /// <summary> .ctor. </summary>
    /// <param name="basePath"> Base path. </param>
    /// <param name="pattern"> NAnt pattern. </param>
    public Pattern(FileSystemPath basePath, string pattern)
    {
      myOriginalPattern = pattern;
      myBasePath = basePath;
      ConvertPattern(pattern);
    }

    /// <summary> Original pattern. </summary>
    public string OriginalPattern { get { return myOriginalPattern; } }

    public FileSystemPath BasePath { get { return myBasePath; } }

    public bool IsRecursive
    {
      [CoverageExclude]
      get { return myIsRecursive; }
    }

    public Regex Regex
    {
      [CoverageExclude]
      get { return myRegex; }
    }

    private void ConvertPattern(string originalNAntPattern)
    {
      string ntPattern = originalNAntPattern;
      // Both slash kinds are normalized so the indices below do not depend on which one the
      // pattern uses; each replacement swaps one character for one, so the same indices also apply
      // to the original pattern used further down.
      ntPattern = ntPattern.Replace('\\', FileSystemDefinition.DirectorySeparatorChar);
      ntPattern = ntPattern.Replace('/', FileSystemDefinition.DirectorySeparatorChar);
      int indexOfDoubleStar = ntPattern.IndexOf("**");
      int lastIndexOfBackSlash = ntPattern.LastIndexOf(FileSystemDefinition.DirectorySeparatorChar);
      int indexOfWildchar = ntPattern.IndexOfAny(ourWildcards);
      if (indexOfWildchar != -1)
        ntPattern = ntPattern.Substring(0, indexOfWildchar);
      int indexOfDirSeparator = ntPattern.LastIndexOf(FileSystemDefinition.DirectorySeparatorChar);
      // Recursive when a separator follows the first wildcard or the pattern contains "**"; for
      // src\**\*.cs the first wildcard is at 4 and the last separator at 6.
      myIsRecursive = (indexOfWildchar < lastIndexOfBackSlash) || (indexOfDoubleStar != -1);
      if (indexOfDirSeparator != -1)
        ntPattern = originalNAntPattern.Substring(0, indexOfDirSeparator);
      else
        ntPattern = string.Empty;
      // A rooted prefix replaces the given base path and a relative one is combined with it; in
      // the example the prefix "src" is added to the base and "**\*.cs" is left for the regex.
      if (Path.IsPathRooted(ntPattern))
        myBasePath = new FileSystemPath(ntPattern);
      else myBasePath = myBasePath.Combine(ntPattern);

      string dosPattern = originalNAntPattern.Substring(indexOfDirSeparator + 1);
      string regexPattern = ToRegexPattern(dosPattern);
      regexPattern = "(?i)" + regexPattern;
      myRegex = new Regex(regexPattern, RegexOptions.IgnoreCase);
    }

    private string ToRegexPattern(string pattern)
    {
      StringBuilder regexPattern = new StringBuilder(pattern);
      regexPattern = regexPattern.Replace('/', FileSystemDefinition.DirectorySeparatorChar);
      regexPattern = regexPattern.Replace('\\', FileSystemDefinition.DirectorySeparatorChar);
      if (!Path.IsPathRooted(regexPattern.ToString()))
      {
        // A relative remainder is put under the base path as base, separator, pattern, so the
        // regex must match the full path.
        regexPattern.Prepend(FileSystemDefinition.DirectorySeparatorChar);
        regexPattern.Prepend(myBasePath.FullPath);
      }

      // Backslashes are doubled before the other escapes, so the backslashes those escapes add are
      // not doubled again.
      regexPattern.Replace("\\", "\\\\");
      regexPattern.Replace(".", "\\.");
      regexPattern.Replace("$", "\\$");
      regexPattern.Replace("^", "\\^");
      regexPattern.Replace("{", "\\{");
      regexPattern.Replace("[", "\\[");
      regexPattern.Replace("(", "\\(");
      regexPattern.Replace(")", "\\)");
      regexPattern.Replace("+", "\\+");

      string directorySeparator = FileSystemDefinition.DirectorySeparatorString;
      if (directorySeparator == "\\")
        directorySeparator = "\\\\";

      // '|' stands in for '*' while wildcards expand, so the "*" rule below does not rewrite the
      // ".*" made for "**"; for base\**\*.cs the separator plus "**" becomes an optional run of
      // separator-and-anything, and "*.cs" becomes non-separator characters ending in ".cs".
      regexPattern.Replace(string.Concat(directorySeparator, "**"), "(" + directorySeparator + ".|)|");
      regexPattern.Replace("**", ".|");
      // '*' and '?' never cross a separator; '?' matches zero or one character.
      regexPattern.Replace("*", "[^" + directorySeparator + "]*");
      regexPattern.Replace("?", "[^" + directorySeparator + "]?");
      regexPattern.Replace('|', '*');

      // The anchors force the whole path to match, not just part of it.
      regexPattern.Insert(0, '^');
      regexPattern.Append('$');

      return regexPattern.ToString();
    }

    public bool MatchWith(FileSystemPath path)
    {
      // Paths outside the base directory are rejected before the regex runs.
      if (!myBasePath.IsPrefixOf(path))
        return false;

      Match match = myRegex.Match(path.FullPath);
      return match.Success;
    }

    [CoverageExclude]
    public override string ToString()
    {
      return string.Format("OriginalPattern: {0}, IsRecursive: {1}", myOriginalPattern, myIsRecursive);
    }

    public static void WritePattern(Pattern excludePattern, BinaryWriter writer)
    {
      // NOP
    }

    /// <summary>
    /// Only '?' and '*' count as wildcards when the literal directory prefix is cut off.
    /// </summary>
    private static readonly char[] ourWildcards = new[] { '?', '*' };
  }
}
