using JetBrains.Annotations;
using JetBrains.ProjectModel.Impl;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Standalone
{
  /// <summary>
  /// Reads a solution file and its projects from disk into a solution.
  /// </summary>
  public interface IProjectImporter
  {
    bool ImportSolution([NotNull] SolutionElement solution);
    [CanBeNull] IProject AddProject([NotNull] SolutionElement solution, [NotNull] FileSystemPath projectLocation);
  }
}
