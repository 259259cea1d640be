/*
 * Commits an add-reference action by handing it to the Visual Studio reference manager of the
 * project that contains the target. An assembly module is added by the path of its first file, and
 * a project module is added through its automation project object. Each missing piece along the
 * way is reported through Assertion.Fail and nothing is added: the containing project, the
 * reference manager, the assembly files, the referenced project or its automation object. A module
 * that is neither an assembly nor a project adds nothing.
 */
using System.Linq;
using EnvDTE;
using JetBrains.Application;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.ProjectModel.Model2.Transaction.Actions;
using JetBrains.Util;
using IProject = JetBrains.ProjectModel.IProject;

namespace JetBrains.VsIntegration.ProjectModel.Transactions.Actions
{
    public class VsAddReferenceAction : AddReferenceAction
    {
        private readonly ProjectModelSynchronizer myProjectModelSynchronizer;

        public VsAddReferenceAction(IProject project, IModule moduleToReference, IShellLocks locks,
                                    ProjectModelSynchronizer projectModelSynchronizer,
                                    IModuleReferenceResolveManager moduleReferenceResolveManager)
          : base(project, moduleToReference, locks, moduleReferenceResolveManager)
        {
            myProjectModelSynchronizer = projectModelSynchronizer;
        }

        public override void Commit()
        {
            // The project is first mapped to the containing project known to the Visual Studio
            // hierarchy. That project's info supplies the reference manager used for both kinds of
            // reference.
            VSProjectInfo containingProject = myProjectModelSynchronizer.GetProjectInfoByProject(
                myProjectModelSynchronizer.GetContainingProjectMappedToHierarchy(Project));
            if (containingProject == null)
            {
                Assertion.Fail("Containing project '{0}' is unknown", Project.Name);
            }
            else
            {
                IVsProjectReferenceManager vsReferenceManager = containingProject.ReferenceManager;
                if (vsReferenceManager == null)
                {
                    Assertion.Fail("Reference manager for project '{0}' is null", Project.Name);
                }
                else
                {
                    IAssembly asm = ModuleToReference as IAssembly;
                    if (asm != null)
                    {
                        var assemblyFiles = asm.GetFiles();
                        // An assembly can be backed by several files; only the first one's
                        // location is passed on, and an empty file list is reported rather than
                        // added.
                        if (assemblyFiles.Count == 0)
                        {
                            Assertion.Fail("Attempted to add a reference to assembly with no files, {0}",
                                           asm.AssemblyName);
                        }
                        else
                            vsReferenceManager.AddAssemblyReference(assemblyFiles.First().Location);
                    }
                    else
                    {
                        IProject project = ModuleToReference as IProject;
                        if (project != null)
                        {
                            VSProjectInfo referencedProject = myProjectModelSynchronizer.GetProjectInfoByProject(project);
                            if (referencedProject == null)
                            {
                                Assertion.Fail("Referenced project '{0}' is unknown", project.Name);
                                return;
                            }
                            // A project reference needs the referenced project's automation
                            // (EnvDTE) object, not just its project info.
                            Project ext = referencedProject.GetExtProject();
                            if (ext == null)
                            {
                                Assertion.Fail("Referenced extn. project '{0}' is null", project.Name);
                                return;
                            }

                            vsReferenceManager.AddProjectReference(ext);
                        }
                    }
                }
            }
        }
    }
}
