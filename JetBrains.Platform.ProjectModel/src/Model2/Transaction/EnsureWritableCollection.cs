/*
 * Gathers project files, each paired with a file system path, that a caller wants made writable,
 * then hands the whole set to EnsureWritableHandler through CreateCookie. A project contributes
 * its project file or, lacking one, the solution file. A path contributes every project file found
 * at that location. Every Add method returns the same collection so calls can be chained.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.ProjectModel.Impl;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Transaction
{
  /// <summary>
  /// A collection of project files to make writable
  /// </summary>
  public class EnsureWritableCollection : IEnsureWritableCollection
  {
    private readonly EnsureWritableHandler myHandler;
    private readonly ISolution mySolution;
    private readonly IShellLocks myLocks;

    public ModificationCookie CreateCookie(ICollection<IProjectFile> doNotOpenOnBefore = null)
    {
      return myHandler.CreateCookie(this, doNotOpenOnBefore);
    }

    [NotNull]
    public List<Pair<IProjectFile, FileSystemPath>> Files
    {
      get { return myFiles; }
    }

    [NotNull]
    readonly List<Pair<IProjectFile, FileSystemPath>> myFiles = new List<Pair<IProjectFile, FileSystemPath>>();

    internal EnsureWritableCollection([NotNull] EnsureWritableHandler handler, [NotNull]IShellLocks locks)
    {
      myHandler = handler;
      myLocks = locks;
      mySolution = handler.Solution;
    }

    public ISolution Solution
    {
      get { return mySolution; }
    }

    public IEnsureWritableCollection AddProject([NotNull] IProject project)
    {
      IProjectFile projectFile = project.ProjectFile;
      // A project with no project file of its own falls back to the solution file; if that is
      // missing too, nothing is added.
      if (projectFile != null)
        AddFile(projectFile);
      else
        AddSolution(project.GetSolution());
      return this;
    }

    public IEnsureWritableCollection AddSolution([NotNull] ISolution solution)
    {
      IProjectFile projectFile = solution.SolutionFile;
      if (projectFile != null)
        AddFile(projectFile);
      return this;
    }

    public IEnsureWritableCollection AddFiles(params IProjectFile[] projectFiles)
    {
      projectFiles.ForEach(file => AddFile(file));
      return this;
    }

    /// <summary>
    /// Duplicates are not filtered; adding the same file twice stores two pairs.
    /// </summary>
    public IEnsureWritableCollection AddFile([NotNull] IProjectFile projectFile)
    {
      myFiles.Add(Pair.Of(projectFile, projectFile.Location));
      return this;
    }

    public IEnsureWritableCollection AddFiles(IEnumerable<IProjectFile> projectFiles)
    {
      projectFiles.ForEach(file => AddFile(file));
      return this;
    }

    public IEnsureWritableCollection AddPaths(params FileSystemPath[] paths)
    {
      paths.ForEach(path => AddPath(path));
      return this;
    }

    public IEnsureWritableCollection AddPaths(IEnumerable<FileSystemPath> paths)
    {
      paths.ForEach(path => AddPath(path));
      return this;
    }

    public IEnsureWritableCollection AddPath(FileSystemPath path)
    {
      // Each pair keeps the path as given rather than the file's own location. A path matching no
      // project file adds nothing, so the handler never checks it.
      IEnumerable<IProjectFile> projectFiles = mySolution.FindProjectItemsByLocation(path).OfType<IProjectFile>();
      projectFiles.ForEach(file => myFiles.Add(Pair.Of(file, path)));
      return this;
    }
  }
}
