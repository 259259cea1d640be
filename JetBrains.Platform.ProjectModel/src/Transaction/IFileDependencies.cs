using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Transaction
{
  /// <summary>
  /// Which project files depend upon which (the DependentUpon relation of a project).
  /// </summary>
  public interface IFileDependencies
  {
    [NotNull] ICollection<IProjectFile> GetDependentFiles(IProjectFile projectFile);
    [CanBeNull] IProjectFile GetMainFile(IProjectFile projectFile);
  }
}
