using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.References.Impl;
using JetBrains.ProjectModel.Update;
using JetBrains.Util;
using VSLangProj;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// Makes the reference manager of the projects that have a language project object (VSLangProj): their
  /// references are read and changed through it.
  /// </summary>
  [VsProjectReferenceManagerFactory]
  public class ProjectReferenceManagerFactory : IVsProjectReferenceManagerFactory
  {
    public virtual IVsProjectReferenceManager Create(Lifetime lifetime, VSProjectInfo vsProjectInfo, EnvDTE.Project vsProject, ProjectModelSynchronizer projectModelSynchronizer,
      ProjectReferenceFactory projectReferenceFactory, ChangeManager changeManager, IShellLocks locks, UnloadedProjectSupportManager unloadedProjectSupportManager,
      SdkReferenceFactory sdkReferenceFactory, ProjectFileDataCache projectFileDataCache, ProjectReferencesProvider referencesProvider)
    {
      // Some project kinds throw on reading their automation object: those are not language projects.
      VSProject vsPrj = null;
      Logger.CatchIgnore(() => vsPrj = vsProject.Object as VSProject);
      if (vsPrj == null)
        return null;
      return new ProjectReferenceManager(lifetime, vsProjectInfo, vsPrj, projectModelSynchronizer, projectReferenceFactory, locks, unloadedProjectSupportManager,
        projectFileDataCache, referencesProvider);
    }
  }
}
