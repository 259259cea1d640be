/*
 * Removes a project item in Visual Studio through the EnvDTE automation object of its hierarchy
 * node. Commit looks the node up by the item's project and location, and requires the hierarchy to
 * implement IVsProject3, throwing ApplicationException otherwise. It reads the node's ExtObject
 * property and, when that is an EnvDTE ProjectItem, passes a callback that calls Delete to the
 * UnguardedCallbackMerger. When ExtObject is not a ProjectItem, Commit returns without removing
 * anything.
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
using EnvDTEProjectItem = EnvDTE.ProjectItem;

namespace JetBrains.VsIntegration.ProjectModel.Transactions.Actions
{
  /// <summary>
  /// Remove action that delegates the actual deletion to Visual Studio automation.
  /// </summary>
  internal class VsRemoveAction : RemoveAction
  {
    private readonly ProjectModelSynchronizer myProjectModelSynchronizer;
    private readonly UnguardedCallbackMerger myUnguardedCallbacks;

    public VsRemoveAction([NotNull] IProjectItem projectItem,
        [NotNull] ProjectModelSynchronizer projectModelSynchronizer,
        [NotNull] UnguardedCallbackMerger unguardedCallbacks,
        [NotNull] IShellLocks locks)
      : base(projectItem, locks)
    {
      myProjectModelSynchronizer = projectModelSynchronizer;
      myUnguardedCallbacks = unguardedCallbacks;
    }

    public override void Commit()
    {
      // OnError.Ignore makes the lookup return null for an unknown location, which then falls
      // through to the exception below.
      VsHierarchyItem vsHierarchyItem =
        myProjectModelSynchronizer.GetHierarchyItemByProjectItemCore(
          Project, Location, ProjectItem is IProjectFile, false, OnError.Ignore);

      var vsProject3 = vsHierarchyItem != null ? vsHierarchyItem.Hierarchy as IVsProject3 : null;
      if (vsProject3 != null)
      {
        // The ExtObject property of a hierarchy node holds its automation object. The as cast
        // yields null for nodes whose automation object is not an EnvDTE ProjectItem.
        var exProjectItem = VsHierarchyItemEx.GetProperty<object>(vsHierarchyItem, VSHPROPID.VSHPROPID_ExtObject) as EnvDTEProjectItem;

        // Deletion is requested only through the callback merger, so Commit itself does not touch
        // the Visual Studio project.
        if (exProjectItem != null)
          myUnguardedCallbacks.ExpectUnguardedCallback(() =>
          {
            try
            {
              // ReSharper disable AccessToForEachVariableInClosure
              exProjectItem.Delete();

              // ReSharper restore AccessToForEachVariableInClosure
            }
            catch (System.Exception ex)
            {
            }
          });
      }
      else
        throw new ApplicationException(
          string.Format("CommitDeleteProjectItem: cannot find a hierarchy corresponding to the item {0}",
                        ProjectItem.Location));
    }
  }
}
