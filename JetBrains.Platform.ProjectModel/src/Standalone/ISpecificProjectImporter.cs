using JetBrains.Annotations;
using JetBrains.ProjectModel.Impl;

namespace JetBrains.ProjectModel.Standalone
{
  /// <summary>
  /// Imports one kind of project of a solution file (MSBuild project, web site) into the model;
  /// null when the project is not of its kind.
  /// </summary>
  public interface ISpecificProjectImporter
  {
    [CanBeNull] IProject ImportProject([NotNull] SolutionElement solutionElement, [NotNull] StudioProjectData projectData, [NotNull] PlatformID defaultPlatformId);
  }
}
