using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.SyneLio.Utils.IO
{
  public static class FileSystemPathsEx
  {
    /// <summary>
    /// The deepest folder that holds all the paths; empty for no paths or paths with no common parent.
    /// </summary>
    [NotNull]
    public static FileSystemPath GetRootDirectory([NotNull] this IEnumerable<FileSystemPath> paths)
    {
      return paths.Aggregate((FileSystemPath) null, (root, path) => root == null ? path : FileSystemPath.GetDeepestCommonParent(root, path)) ?? FileSystemPath.Empty;
    }
  }
}
