/*
 * Maps a file path from a stack trace to a solution file. Only files with the same file name are
 * considered. Among those, it picks the one whose full path shares the longest case-insensitive
 * suffix with the trace path, and it returns null when no file has that name.
 */
using System;
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.Util.StackTraceParser;

namespace JetBrains.IDE.StackTrace
{
  public static class StackTracePathResolveHelper
  {
    [CanBeNull]
    public static IProjectFile Resolve(this PathNode node, StackTracePathResolverCache resolverCache)
    {
      // A trace written on Windows separates with '\'; under Mono on Unix only '/' separates.
      string path = node.Path.Replace('\\', FileSystemDefinition.DirectorySeparatorChar);
      if (path.IndexOfAny(FileSystemDefinition.InvalidPathChars) != -1)
        return null;
      FileSystemPath fspath = FileSystemPath.TryParse(path);
      if (fspath.IsEmpty)
        return null;

      var resolvers = resolverCache.GetProjectFiles(fspath.Name);
      IProjectFile projectFile = null;
      int equalLength = -1;
      foreach (var temp in resolvers)
      {
        string s = temp.Location.FullPath;
        // Characters are compared from the end of both strings until the first mismatch, so i ends
        // as the length of the common suffix.
        int len = Math.Min(path.Length, s.Length);
        int i = 0;
        for (; i < len; ++i)
        {
          char ch1 = char.ToLower(path[path.Length - i - 1], System.Globalization.CultureInfo.InvariantCulture);
          char ch2 = char.ToLower(s[s.Length - i - 1], System.Globalization.CultureInfo.InvariantCulture);
          if (ch1 != ch2)
            break;
        }
        // The strict comparison keeps the earlier candidate on a tie. For the trace path
        // /a/src/x.cs, a file at /b/src/x.cs (common suffix /src/x.cs) beats one at /b/lib/x.cs
        // (common suffix /x.cs).
        if (equalLength < i)
        {
          equalLength = i;
          projectFile = temp;
        }
      }
      return projectFile;
    }
  }
}
