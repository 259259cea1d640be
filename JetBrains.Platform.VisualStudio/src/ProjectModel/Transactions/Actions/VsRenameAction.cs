/*
 * Renames a project item, or a whole project, in Visual Studio through EnvDTE automation objects.
 * Commit finds the hierarchy node at the item's old location and requires it to implement
 * IVsProject3, throwing ApplicationException otherwise. If the node's ExtObject is an EnvDTE
 * ProjectItem, a callback that sets its Name is passed to the UnguardedCallbackMerger. Otherwise,
 * when the renamed item is a project, the EnvDTE Project is taken from its VSProjectInfo and
 * renamed the same way.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Transaction.Actions;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE=global::EnvDTE;
using ApplicationException=System.ApplicationException;
using Project=EnvDTE.Project;
using ProjectItem = EnvDTE.ProjectItem;

namespace JetBrains.VsIntegration.ProjectModel.Transactions.Actions
{
  /// <summary>
  /// Rename action that sets the new name through Visual Studio automation rather than renaming
  /// files directly.
  /// </summary>
  internal class VsRenameAction : RenameAction
  {
    private readonly ProjectModelSynchronizer myProjectModelSynchronizer;
    private readonly UnguardedCallbackMerger myUnguardedCallbacks;

    public VsRenameAction([NotNull] IProjectItem projectItem, [NotNull] string newName,
        [NotNull] ProjectModelSynchronizer projectModelSynchronizer,
        [NotNull] UnguardedCallbackMerger unguardedCallbacks, [NotNull] IShellLocks locks)
      : base(projectItem, newName, locks)
    {
      myProjectModelSynchronizer = projectModelSynchronizer;
      myUnguardedCallbacks = unguardedCallbacks;
    }

    public override void Commit()
    {
      // OldLocation is used because the node is still registered under the name the item had
      // before the rename.
      VsHierarchyItem vsHierarchyItem =
        myProjectModelSynchronizer.GetHierarchyItemByProjectItemCore(ProjectItem.GetProject(), OldLocation, ProjectItem is IProjectFile, false, OnError.Ignore);

      var vsProject3 = vsHierarchyItem != null ? vsHierarchyItem.Hierarchy as IVsProject3 : null;
      if (vsProject3 != null)
      {
        // The as cast yields null when the node's automation object is not an EnvDTE ProjectItem.
        // That case moves on to the project branch below.
        var exProjectItem = VsHierarchyItemEx.GetProperty<object>(vsHierarchyItem, VSHPROPID.VSHPROPID_ExtObject) as ProjectItem;

        // Setting Name on the automation item makes Visual Studio perform the rename.
        if (exProjectItem != null)
          myUnguardedCallbacks.ExpectUnguardedCallback(() =>
          {
            try
            {
              // ReSharper disable AccessToForEachVariableInClosure
              exProjectItem.Name = NewName;
              // ReSharper restore AccessToForEachVariableInClosure
            }
            catch (System.Exception ex)
            {
            }
          });

        else
        {
          // The fallback applies only when the renamed model item is itself a project. Any other
          // item whose node lacks an EnvDTE ProjectItem is left unchanged.
          var exProject = ProjectItem as IProject;
          if (exProject != null)
          {
            VSProjectInfo vsProjectInfo = myProjectModelSynchronizer.GetProjectInfoByProject(exProject);
            if (vsProjectInfo != null)
            {
              // GetExtProject can return null, and in that case no rename is queued.
              var extProject = vsProjectInfo.GetExtProject();

              if (extProject != null)
                myUnguardedCallbacks.ExpectUnguardedCallback(() =>
                {
                  try
                  {
                    // ReSharper disable AccessToForEachVariableInClosure
                    extProject.Name = NewName;
                    // ReSharper restore AccessToForEachVariableInClosure
                  }
                  catch (System.Exception ex)
                  {
                  }
                });
            }
          }
        }
      }
      else
      {
        // Raised when there is no node at the old location or its hierarchy does not implement
        // IVsProject3.
        throw new ApplicationException(
          string.Format("CommitRenameProjectItem: cannot find a hierarchy corresponding to the item {0}",
                        ProjectItem.Location));
      }
    }
  }
}
