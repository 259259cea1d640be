/*
 * Expands include and exclude file patterns into a sorted array of existing file paths. Each
 * pattern is made absolute against the working directory and turned into an anchored regex over
 * '/'-separated paths. For each include, the folder before its first wildcard is walked
 * recursively and every file is kept if its regex matches and no exclude regex does. A missing
 * root folder adds nothing unless the pattern itself names an existing file.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using JetBrains.Container;
using JetBrains.SyneLio.Utils;

namespace JetBrains.BuildServer.CommonLoggers.Impl
{
  /// <summary>
  /// File patterns relative to the build step's working directory (or rooted): '?' is one
  /// character and '*' any characters within one path segment, '**' any number of folders. '/'
  /// and '\' both separate folders. Case is ignored where the file system ignores it (Windows).
  /// </summary>
  [ComponentImplementation]
  public class DirectoryWildcardResolver : IDirecrotyWildcardResolver
  {
    private readonly IAgentUtil myAgent;

    public DirectoryWildcardResolver(IAgentUtil agent)
    {
      myAgent = agent;
    }

    public string[] FindFiles(string[] include, string[] exclude)
    {
      // Exclude regexes are built once and tested against every file found by any include.
      var excluded = new ArrayList();
      foreach (string pattern in exclude)
        excluded.Add(ToRegex(Full(pattern)));

      var result = new ArrayList();
      foreach (string pattern in include)
      {
        var full = Full(pattern);
        var regex = ToRegex(full);
        var root = FixedRoot(full);
        if (!Directory.Exists(root))
        {
          if (File.Exists(full) && !result.Contains(full) && !Matches(excluded, full))
            result.Add(full);
          continue;
        }
        foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
          if (regex.IsMatch(Normalize(file)) && !result.Contains(file) && !Matches(excluded, file))
            result.Add(file);
      }
      // Sorting makes the result independent of pattern order and of the order the file system
      // lists files in.
      result.Sort();
      return (string[]) result.ToArray(typeof (string));
    }

    private static bool Matches(ArrayList regexes, string file)
    {
      foreach (Regex regex in regexes)
        if (regex.IsMatch(Normalize(file)))
          return true;
      return false;
    }

    private string Full(string pattern)
    {
      var normalized = pattern.Trim().Replace('\\', '/');
      var rooted = Path.IsPathRooted(normalized) ? normalized : Normalize(myAgent.WorkingDirectory).TrimEnd('/') + "/" + normalized;
      return rooted.Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// The folder part of the pattern before its first wildcard.
    /// </summary>
    private static string FixedRoot(string fullPattern)
    {
      var normalized = Normalize(fullPattern);
      int wildcard = normalized.IndexOfAny(new[] {'*', '?'});
      if (wildcard < 0)
        return Path.GetDirectoryName(fullPattern);
      // Cut at the last '/' before the wildcard, keeping the slash: /w/src/a*.cs gives /w/src/.
      var root = normalized.Substring(0, normalized.LastIndexOf('/', wildcard) + 1);
      // A wildcard in the first segment leaves no folder, so the walk starts at '/'.
      return root.Length == 0 ? "/" : root.Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Regexes are built over '/' paths, so every file is normalized this way before it is tested.
    /// </summary>
    private static string Normalize(string path)
    {
      return path.Replace('\\', '/');
    }

    private static Regex ToRegex(string fullPattern)
    {
      var pattern = Normalize(fullPattern);
      var sb = new StringBuilder("^");
      for (int i = 0; i < pattern.Length; i++)
      {
        char c = pattern[i];
        if (c == '*' && i + 1 < pattern.Length && pattern[i + 1] == '*')
        {
          // "**/" is any number of folders, a trailing "**" anything below.
          if (i + 2 < pattern.Length && pattern[i + 2] == '/')
          {
            sb.Append("(?:.*/)?");
            i += 2;
          }
          else
          {
            // A '**' not followed by '/' also matches across separators.
            sb.Append(".*");
            i += 1;
          }
        }
        else if (c == '*')
          sb.Append("[^/]*");
        else if (c == '?')
          sb.Append("[^/]");
        else
          sb.Append(Regex.Escape(c.ToString()));
      }
      // Anchored at both ends, so the whole path must match, not a part of it.
      sb.Append('$');
      var options = Path.DirectorySeparatorChar == '\\' ? RegexOptions.IgnoreCase : RegexOptions.None;
      return new Regex(sb.ToString(), options);
    }
  }
}
