/*
 * A viewable set of project file types with a name lookup that may return null and a non-null list
 * of all types.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.ProjectModel {
  public interface IProjectFileTypes : IViewable<ProjectFileType> {
    [CanBeNull]
    ProjectFileType GetFileType([NotNull] string fileTypeName);

    [NotNull]
    IEnumerable<ProjectFileType> All { get; }
  }
}
