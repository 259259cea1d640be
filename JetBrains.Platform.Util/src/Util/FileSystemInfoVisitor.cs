/*
 * Walks a file-system tree by double dispatch. Visit on the base type forwards to the
 * DirectoryInfo or FileInfo overload by runtime type. The directory overload visits each child,
 * recursing into subdirectories, and files do nothing by default. An override of the directory
 * overload that skips base stops the descent.
 */
namespace JetBrains.Util
{
  using System.IO;
  using JetBrains.Annotations;

  public class FileSystemInfoVisitor
  {
    public virtual void Visit([NotNull] FileSystemInfo fileSystemInfo)
    {
      if (fileSystemInfo is DirectoryInfo)
        Visit((DirectoryInfo) fileSystemInfo);
      if (fileSystemInfo is FileInfo)
        Visit((FileInfo) fileSystemInfo);
    }

    public virtual void Visit([NotNull] DirectoryInfo directoryInfo)
    {
      directoryInfo.GetFileSystemInfos().ForEach(Visit);
    }

    public virtual void Visit([NotNull] FileInfo fileInfo)
    {
    }
  }

  public static class FileSystemInfoVisitorEx
  {
    public static void Accept([NotNull] this FileSystemInfo info, [NotNull] FileSystemInfoVisitor visitor)
    {
      visitor.Visit(info);
    }
  }
}
