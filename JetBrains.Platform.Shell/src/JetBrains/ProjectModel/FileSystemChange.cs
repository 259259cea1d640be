/*
 * Wraps the list of top-level file system change deltas for one change and returns the same list
 * instance it was given.
 */
using System.Collections.Generic;

namespace JetBrains.ProjectModel
{
  public class FileSystemChange
  {
    private readonly IList<FileSystemChangeDelta> myFileSystemChangeDeltas;

    public FileSystemChange(IList<FileSystemChangeDelta> fileSystemChangeDeltas)
    {
      myFileSystemChangeDeltas = fileSystemChangeDeltas;
    }

    public IList<FileSystemChangeDelta> Deltas
    {
      get { return myFileSystemChangeDeltas; }
    }
  }
}
