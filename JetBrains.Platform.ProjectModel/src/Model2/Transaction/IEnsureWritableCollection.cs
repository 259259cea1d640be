using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Transaction
{
  /// <summary>
  /// The files (of a solution, projects, or plain paths) to make writable together; the cookie
  /// marks them as under modification until disposed.
  /// </summary>
  public interface IEnsureWritableCollection
  {
    ModificationCookie CreateCookie(ICollection<IProjectFile> doNotOpenOnBefore = null);
    [NotNull] List<Pair<IProjectFile, FileSystemPath>> Files { get; }
    ISolution Solution { get; }

    IEnsureWritableCollection AddProject([NotNull] IProject project);
    IEnsureWritableCollection AddSolution([NotNull] ISolution solution);
    IEnsureWritableCollection AddFiles(params IProjectFile[] projectFiles);
    IEnsureWritableCollection AddFile([NotNull] IProjectFile projectFile);
    IEnsureWritableCollection AddFiles(IEnumerable<IProjectFile> projectFiles);
    IEnsureWritableCollection AddPaths(params FileSystemPath[] paths);
    IEnsureWritableCollection AddPaths(IEnumerable<FileSystemPath> paths);
    IEnsureWritableCollection AddPath(FileSystemPath path);
  }
}
