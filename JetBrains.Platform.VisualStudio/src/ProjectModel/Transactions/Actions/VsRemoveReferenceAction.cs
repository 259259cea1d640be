/*
 * Removes a project-to-module reference through the Visual Studio reference manager of the project
 * that owns it. Commit gets the VSProjectInfo for the project from the synchronizer and calls
 * RemoveReference on its ReferenceManager while holding the write lock.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.Transaction.Actions;


namespace JetBrains.VsIntegration.ProjectModel.Transactions.Actions
{
  /// <summary>
  /// Reference removal that is carried out by the Visual Studio project system instead of by
  /// editing the project model directly.
  /// </summary>
  public class VsRemoveReferenceAction : RemoveReferenceAction
  {
    private readonly ProjectModelSynchronizer myProjectModelSynchronizer;

    public VsRemoveReferenceAction([NotNull] IProjectToModuleReference referenceToRemove, [NotNull] IShellLocks locks,
                                   [NotNull] IModuleReferenceResolveManager moduleReferenceResolveManager,
                                   [NotNull] ProjectModelSynchronizer projectModelSynchronizer, [NotNull] IAssemblyCollection assemblyCollection)
      : base(referenceToRemove, locks, moduleReferenceResolveManager) {
      myProjectModelSynchronizer = projectModelSynchronizer;
    }

    public override void Commit()
    {
      // The synchronizer maps the project-model project to its Visual Studio info, which carries
      // the reference manager.
      VSProjectInfo projectInfo = myProjectModelSynchronizer.GetProjectInfoByProject(Project);
      IVsProjectReferenceManager vsProject = projectInfo.ReferenceManager;
      // The removal runs under the write lock because it changes the project model as well as
      // Visual Studio.
      using (Locks.UsingWriteLock())
        vsProject.RemoveReference(ReferenceToRemove);
    }
  }
}
