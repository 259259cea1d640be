using System;
using System.IO;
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

    /// <summary>
    /// Deletes the file if it is there.
    /// </summary>
    public static void DeleteFile([NotNull] string path)
    {
      if (File.Exists(path))
        File.Delete(path);
    }
  }
}
