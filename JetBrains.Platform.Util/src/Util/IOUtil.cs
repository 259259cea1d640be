/*
 * Checks whether a string is usable as a path on a DOS-style file system, and copies directory
 * trees recursively. CopyDirectory walks each entry, recursing into subfolders, and applies a
 * policy to targets that already exist.
 */
using System;
using System.IO;

namespace JetBrains.Util
{
  public static class IOUtil
  {
    private static readonly string[] RESERVED_DOS_NAMES = {
      "con", "prn", "nul", "aux",
      "lpt1", "lpt2", "lpt3", "lpt4",
      "com1", "com2", "com3", "com4"
    };

    #region Directory copy/move

    public enum FileAlreadyExistsPolicy { ABORT, OVERWRITE, SKIP }

    public static void CopyDirectory(string directoryPath, string newDirectoryPath)
    {
      CopyDirectory(directoryPath, newDirectoryPath, true, FileAlreadyExistsPolicy.ABORT);
    }

    public static bool IsValidPath(string path)
    {
      if (string.IsNullOrEmpty(path)) return false;
      if (path.IndexOfAny(FileSystemDefinition.InvalidPathChars) != -1) return false;
      string[] components = path.Split(FileSystemDefinition.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      for (int i = 0; i < components.Length; i++)
      {
        string component = components[i];

        // Empty pieces come from leading, trailing or doubled separators and are allowed. A first
        // piece containing ':' is taken as a drive such as "C:" and is not checked further.
        if (component.Length == 0) continue;
        if (i == 0 && (component.IndexOf(":", StringComparison.Ordinal)) != -1) continue;
        if (component.IndexOfAny(Path.GetInvalidFileNameChars()) != -1) return false;

        // The name is lowercased and stripped of its extension first, so "C:\dir\Nul.log" fails on
        // "nul".
        if (Array.IndexOf(RESERVED_DOS_NAMES, Path.GetFileNameWithoutExtension(component.ToLowerInvariant())) >= 0)
          return false;
      }
      return true;
    }

    public static void CopyDirectory(string directoryPath, string newDirectoryPath, bool keepOriginalTimestamps, FileAlreadyExistsPolicy fileAlreadyExistsPolicy)
    {
      // Create the directory unless it exists.
      if (!Directory.Exists(newDirectoryPath))
        Directory.CreateDirectory(newDirectoryPath);

      // Copy all files in the directory.
      foreach (FileSystemInfo fsi in new DirectoryInfo(directoryPath).GetFileSystemInfos())
      {
        // Hidden files and hidden folders are left out, a hidden folder with its whole subtree.
        if ((fsi.Attributes & FileAttributes.Hidden) != 0)
          continue;
        string to = Path.Combine(newDirectoryPath, fsi.Name);

        if (fsi is DirectoryInfo)
          CopyDirectory(fsi.FullName, to, keepOriginalTimestamps, fileAlreadyExistsPolicy);
        else
        {
          // Under ABORT, File.Copy is called without overwrite and throws when the target exists,
          // leaving files already copied in place.
          if (fileAlreadyExistsPolicy == FileAlreadyExistsPolicy.SKIP && new FileSystemPath(to).Exists != 0)
            continue;

          File.Copy(fsi.FullName, to, fileAlreadyExistsPolicy == FileAlreadyExistsPolicy.OVERWRITE);
          if (!keepOriginalTimestamps)
          {
            // Without keepOriginalTimestamps the copy's last write time is set to now. A read-only
            // flag is cleared for that step and restored afterwards.
            var fileInfo = new FileInfo(to);
            bool isReadOnly = (fileInfo.Attributes & FileAttributes.ReadOnly) != 0;
            if (isReadOnly)
              fileInfo.Attributes &= ~FileAttributes.ReadOnly;
            File.SetLastWriteTime(to, DateTime.Now);
            if (isReadOnly)
              fileInfo.Attributes |= FileAttributes.ReadOnly;
          }
        }
      }
    }
    #endregion
  }
}
