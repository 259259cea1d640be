/*
 * Event argument types for project model notifications. One carries the project files and
 * file-system paths to make writable after a modification finishes. The other names a project file
 * whose timestamp changed, together with its previous value.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public class ModificationFinishedEventArgs : EventArgs
  {
    [NotNull]
    public readonly ICollection<IProjectFile> FilesToMakeWritable;

    [NotNull]
    public readonly ICollection<FileSystemPath> PathsToMakeWritable;

    public ModificationFinishedEventArgs([NotNull] ICollection<IProjectFile> filesToMakeWritable,
      [NotNull] ICollection<FileSystemPath> pathsToMakeWritable)
    {
      // Either collection may be empty but neither may be null; the constructor keeps read-only
      // views of them.
      if (filesToMakeWritable == null) throw new ArgumentNullException("filesToMakeWritable");
      if (pathsToMakeWritable == null) throw new ArgumentNullException("pathsToMakeWritable");

      FilesToMakeWritable = filesToMakeWritable.AsReadOnly();
      PathsToMakeWritable = pathsToMakeWritable.AsReadOnly();
    }

    public bool IsEmpty
    {
      // True only when both collections are empty.
      get { return (FilesToMakeWritable.Count == 0) && (PathsToMakeWritable.Count == 0); }
    }
  }

  public class TimestampChangedEventArgs : EventArgs
  {
    private readonly IProjectFile myFile;
    private readonly int myOldTimestampValue;

    /// <summary>
    /// The file is stored as given, with no null check.
    /// </summary>
    public TimestampChangedEventArgs(IProjectFile file, int oldTimestampValue)
    {
      myFile = file;
      myOldTimestampValue = oldTimestampValue;
    }

    public IProjectFile File
    {
      get { return myFile; }
    }

    public int OldTimestampValue
    {
      get { return myOldTimestampValue; }
    }
  }
}
