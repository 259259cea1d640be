using System;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static class FileSystemUtil
  {
    /// <summary>
    /// The process's current directory.
    /// </summary>
    [NotNull]
    public static FileSystemPath GetCurrentDirectory()
    {
      return new FileSystemPath(Environment.CurrentDirectory);
    }
  }
}
