/*
 * Carries the project files and file-system paths that are about to be made writable, plus a
 * Result and Message that handlers can set. The constructor passes each collection it keeps
 * through AsReadOnly and uses an empty list when the skip-open collection is null, so none of the
 * three fields is null. The derived args take another instance's collections and start again from
 * a success result with an empty message.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public class BeforeMadeWritableEventArgs : EventArgs
  {
    [NotNull] public readonly ICollection<IProjectFile> FilesToMakeWritable;
    [NotNull] public readonly ICollection<FileSystemPath> PathsToMakeWritable;
    public readonly ICollection<IProjectFile> SkipOpen;

    public BeforeMadeWritableEventArgs(
      [NotNull] ICollection<IProjectFile> filesToMakeWritable,
      [NotNull] ICollection<FileSystemPath> pathsToMakeWritable,
      [CanBeNull] ICollection<IProjectFile> skipOpen)
    {
      if (filesToMakeWritable == null)
        throw new ArgumentNullException("filesToMakeWritable");
      if (pathsToMakeWritable == null)
        throw new ArgumentNullException("pathsToMakeWritable");

      // A null skipOpen becomes the shared empty list, so readers of SkipOpen never need a null
      // check even though the parameter allows null.
      SkipOpen = skipOpen == null ? EmptyList<IProjectFile>.InstanceList : skipOpen.AsReadOnly();
      FilesToMakeWritable = filesToMakeWritable.AsReadOnly();
      PathsToMakeWritable = pathsToMakeWritable.AsReadOnly();
      // Result starts at SUCCESS and Message at empty text; handlers may overwrite both through
      // the public setters.
      Result = EnsureWritableResult.SUCCESS;
      Message = string.Empty;
    }

    /// <summary>
    /// True only when both collections are empty; for example, one path and no files gives false.
    /// </summary>
    public bool IsEmpty
    {
      get { return FilesToMakeWritable.Count == 0 && PathsToMakeWritable.Count == 0; }
    }

    public EnsureWritableResult Result { get; set; }
    public string Message { get; set; }
  }

  public class MakingWritableEventArgs : BeforeMadeWritableEventArgs
  {
    /// <summary>
    /// Only e's three collections are copied; e's Result and Message are not carried over and go
    /// back to SUCCESS and empty text.
    /// </summary>
    public MakingWritableEventArgs(BeforeMadeWritableEventArgs e)
      : base(e.FilesToMakeWritable, e.PathsToMakeWritable, e.SkipOpen)
    {
      Result = EnsureWritableResult.SUCCESS;
      Message = string.Empty;
    }
  }
}
