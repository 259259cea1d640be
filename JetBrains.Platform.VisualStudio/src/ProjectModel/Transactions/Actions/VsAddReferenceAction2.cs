/*
 * Commits a reference to an assembly given by its full path, through the Visual Studio reference
 * manager of the project that contains the target project. If that containing project is unknown
 * or has no reference manager, the failure is reported through Assertion.Fail and no reference is
 * added.
 */
using JetBrains.Application;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.Transaction.Actions;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ProjectModel.Transactions.Actions
{
  public class VsAddReferenceAction2 : AddReferenceAction2
  {
    private readonly ProjectModelSynchronizer myProjectModelSynchronizer;

    public VsAddReferenceAction2(JetBrains.ProjectModel.IProject project, FileSystemPath fullPathToReferencedAssembly,
                                 IShellLocks locks,
                                 IModuleReferenceResolveManager moduleReferenceResolveManager,
                                 ProjectModelSynchronizer projectModelSynchronizer)
      : base(project, fullPathToReferencedAssembly, locks, moduleReferenceResolveManager)
    {
      myProjectModelSynchronizer = projectModelSynchronizer;
    }

    public override void Commit()
    {
      // The target is first mapped to its containing project in the Visual Studio hierarchy, and
      // only that project's info is looked up.
      VSProjectInfo containingProject = myProjectModelSynchronizer.GetProjectInfoByProject(myProjectModelSynchronizer.GetContainingProjectMappedToHierarchy(Project));
      if (containingProject == null)
      {
        Assertion.Fail("Containing project '{0}' is unknown", Project.Name);
        return;
      }

      IVsProjectReferenceManager vsReferenceManager = containingProject.ReferenceManager;
      if (vsReferenceManager == null)
      {
        Assertion.Fail("Reference manager for project '{0}' is null", Project.Name);
      }
      else
        vsReferenceManager.AddAssemblyReference(FullPathToReferencedAssembly);
    }
  }
}
