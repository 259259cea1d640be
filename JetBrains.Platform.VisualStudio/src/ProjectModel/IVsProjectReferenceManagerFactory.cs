using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.References.Impl;
using JetBrains.ProjectModel.Update;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// Makes the reference manager of a project of the kinds it knows (see <see cref="VsProjectReferenceManagerFactoryAttribute"/>).
  /// </summary>
  public interface IVsProjectReferenceManagerFactory
  {
    /// <summary>
    /// The project's reference manager, or null when this factory does not know the project's kind.
    /// </summary>
    [CanBeNull]
    IVsProjectReferenceManager Create(Lifetime lifetime, VSProjectInfo vsProjectInfo, Project vsProject, ProjectModelSynchronizer projectModelSynchronizer,
      ProjectReferenceFactory projectReferenceFactory, ChangeManager changeManager, IShellLocks locks, UnloadedProjectSupportManager unloadedProjectSupportManager,
      SdkReferenceFactory sdkReferenceFactory, ProjectFileDataCache projectFileDataCache, ProjectReferencesProvider referencesProvider);
  }
}
