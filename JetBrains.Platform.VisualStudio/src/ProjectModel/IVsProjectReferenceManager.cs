using System.Collections.Generic;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Update;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// The references of one project as the IDE keeps them: read, added and removed through the IDE.
  /// </summary>
  public interface IVsProjectReferenceManager
  {
    /// <summary>
    /// Fired when the IDE's reference list of the project has changed.
    /// </summary>
    [NotNull]
    ISimpleSignal ReferencesChanged { get; }

    /// <summary>
    /// The project's references, each with its properties.
    /// </summary>
    [NotNull]
    IList<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> GetProjectReferences([CanBeNull] List<string> resolvedReferences);

    void AddAssemblyReference([NotNull] FileSystemPath assemblyPath);

    void AddProjectReference([NotNull] Project project);

    void RemoveReference([NotNull] IProjectToModuleReference projectToModuleReference);
  }
}
