using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.SyneLio.Utils.StringFormatting
{
  public static class StringFormattingEx
  {
    /// <summary>
    /// The platform's path of a path string.
    /// </summary>
    [NotNull]
    public static FileSystemPath ToPath([NotNull] this string path)
    {
      return new FileSystemPath(path);
    }
  }
}
