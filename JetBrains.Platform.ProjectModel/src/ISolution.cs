/*
 * Describes a solution as the root model element: a project collection and change provider
 * exposing batch changes, locks, platform and project managers, its file and path, its solution
 * and miscellaneous-files projects, lookups by name, GUID and persistent ID, all assemblies, items
 * by location and top-level projects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;

namespace JetBrains.ProjectModel {
  public interface ISolution : IProjectModelElement, IProjectCollection, IChangeProvider, IDisposable {
    [NotNull] IProjectModelBatchChangeManager BatchChangeManager { get; }
    [NotNull] IShellLocks Locks { get; }
    [NotNull] PlatformManager PlatformManager { get; }

    [NotNull] FileSystemPath SolutionFilePath { get; }
    [NotNull] IProjectFile SolutionFile { get; }
    [NotNull] IProject SolutionProject { get; }
    [NotNull] IProject MiscFilesProject { get; }
    bool IsTemporary { get; }

    ProjectManager ProjectManager { get; }

    void Dump([NotNull]TextWriter to);

    /// <summary>
    /// These three lookups may return null; the collection queries below are marked not null.
    /// </summary>
    [CanBeNull] IProject GetProjectByName([NotNull] string name);
    [CanBeNull] IProject GetProjectByGuid(Guid projectGuid);
    [CanBeNull] IProjectElement FindElementByPersistentID([NotNull] string persistentID);

    [NotNull]
    IList<IAssembly> GetAllAssemblies();

    /// <summary>
    /// Returns a collection because one location can match several items, as the obsolete
    /// single-item lookup on IProjectFolder warns.
    /// </summary>
    [NotNull]
    ICollection<IProjectItem> FindProjectItemsByLocation([NotNull] FileSystemPath location);
    [NotNull]
    ICollection<IProject> GetTopLevelProjects();
  }
}
