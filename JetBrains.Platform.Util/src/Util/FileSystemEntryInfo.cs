/*
 * Immutable record of one file system entry: its path, attributes, UTC timestamps and length.
 * IsFile and IsDirectory both depend on the Directory attribute bit, so exactly one is true for
 * any entry, and an entry with no attribute bits counts as a file.
 */
using System;
using System.IO;

namespace JetBrains.Util
{
  public class FileSystemEntryInfo
  {
    public readonly FileSystemPath Path;
    public readonly FileAttributes Attributes;
    public readonly DateTime ModificationTimeUtc;
    public readonly DateTime AccessTimeUtc;
    public readonly DateTime CreationTimeUtc;
    public readonly Int64 Length;

    public FileSystemEntryInfo(FileSystemPath path, FileAttributes attributes, 
      DateTime modificationTimeUtc, DateTime accessTimeUtc, DateTime creationTimeUtc,
      long length)
    {
      Path = path;
      Attributes = attributes;
      ModificationTimeUtc = modificationTimeUtc;
      AccessTimeUtc = accessTimeUtc;
      CreationTimeUtc = creationTimeUtc;
      Length = length;
    }

    public bool IsFile { get { return (Attributes & FileAttributes.Directory) == 0; } }
    public bool IsDirectory { get { return (Attributes & FileAttributes.Directory) != 0; } }
  }
}
