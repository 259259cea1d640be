/*
 * Drives the Visual Studio Solution Explorer from project model items: each IProjectItem is mapped
 * to a VS hierarchy item through the synchronizer, and the explorer's UI hierarchy window is asked
 * to expand, select or collapse it. ActivateToolWindow finds the tool window, creating it if
 * needed, and returns its hierarchy view. Both public operations call it first and return false
 * when no view is available. Collapsing recurses through expandable visible children and into
 * nested hierarchies, while showing expands parent folders before selecting the item.
 */
namespace JetBrains.VsIntegration.ProjectModel
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.InteropServices;

  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.ProjectModel;
  using JetBrains.UI.Interop;
  using JetBrains.Util;
  using JetBrains.Util.dataStructures;
  using JetBrains.Interop.WinApi;
  using JetBrains.VsIntegration.Interop.Declarations.VsShell;

  using Microsoft.VisualStudio.Shell.Interop;

  [SolutionComponent]
  public class VSSolutionExplorer : ISolutionExplorer
  {
    private readonly IVsUIShell myIvsUiShell;
    private readonly ProjectModelSynchronizer myProjectModelSynchronizer;
    private readonly IShellLocks myLocks;

    public VSSolutionExplorer(
      [NotNull] IVsUIShell ivsUiShell, [NotNull] ProjectModelSynchronizer projectModelSynchronizer,
      [NotNull] IShellLocks locks)
    {
      myIvsUiShell = ivsUiShell;
      myProjectModelSynchronizer = projectModelSynchronizer;
      myLocks = locks;
    }

    /// <summary>
    /// Returns false when the item has no hierarchy counterpart or its hierarchy is not a UI
    /// hierarchy; otherwise returns whether the action's HRESULT succeeded.
    /// </summary>
    private bool WithUIHierarchyItem(IProjectItem item, Func<IVsUIHierarchy, VSITEMID, HResults> action)
    {
      var hitem = TryGetHierarchyItemByProjectItem(item);
      if (hitem == null) return false;
      IVsUIHierarchy hier = hitem.Hierarchy as IVsUIHierarchy;
      if (hier == null)
        return false;
      return action(hier, hitem.ItemId).SUCCEEDED();
    }

    public bool CollapseInSolutionExplorer([NotNull] IEnumerable<CollapseRequest> collapseRequests)
    {
      if (collapseRequests == null) throw new ArgumentNullException("collapseRequests");
      var seUIHierarchyWindow = ActivateToolWindow(false);
      if (seUIHierarchyWindow == null) return false;

      foreach (var collapseRequest in collapseRequests)
        {
          var projitem = collapseRequest.ProjectFolder;

          var hitem = TryGetHierarchyItemByProjectItem(projitem);

          // Unmapped items are skipped silently, so the method still returns true once the window
          // exists.
          if (hitem == null || !(hitem.Hierarchy is IVsUIHierarchy))
            continue;

          CollapseHierarchy(seUIHierarchyWindow, hitem, collapseRequest.CollapseSelf);
      }

      return true;
    }

    [CanBeNull]
    VsHierarchyItem TryGetHierarchyItemByProjectItem(IProjectItem projectItem)
    {
      return myProjectModelSynchronizer.TryGetHierarchyItemByProjectItem(projectItem, true);
    }

    private static void CollapseHierarchy(
      [NotNull] IVsUIHierarchyWindow seUIHierarchyWindow, [NotNull] VsHierarchyItem hitem, bool collapseSelf)
    {
      if (seUIHierarchyWindow == null) throw new ArgumentNullException("seUIHierarchyWindow");
      if (hitem == null) throw new ArgumentNullException("hitem");

      // Interface id passed to GetNestedHierarchy so any nested hierarchy comes back as an
      // IVsUIHierarchy pointer.
      Guid guid = typeof (IVsUIHierarchy).GUID;
      IntPtr nested;
      uint cookie;

      var hr = (HResults) hitem.Hierarchy.GetNestedHierarchy((uint) (UIntPtr) hitem.ItemId, ref guid, out nested, out cookie);
      // A failed call or a null pointer means the item has no nested hierarchy, so it is collapsed
      // in place and its own children are walked here.
      if (!hr.SUCCEEDED() || nested == IntPtr.Zero)
        {
          if (collapseSelf && hitem.Hierarchy is IVsUIHierarchy)
            seUIHierarchyWindow.ExpandItem((IVsUIHierarchy) hitem.Hierarchy, (uint) (UIntPtr) hitem.ItemId, EXPANDFLAGS.EXPF_CollapseFolder);

          // Children are collapsed with collapseSelf set to true, whatever flag the caller passed
          // for this item.
          hitem.VisibleChildren().Where(
            child =>
            {
              object o = child.GetProperty<object>(VSHPROPID.VSHPROPID_Expandable);
              // A child is visited unless the property is the boxed integer 0, so a null property
              // value also counts as expandable.
              return !Equals(o, 0) || Equals(o, true);
            }).ForEach(child => CollapseHierarchy(seUIHierarchyWindow, child, true));
          return;
        }

      // The wrapper takes its own reference to the COM object, so the raw reference returned by
      // GetNestedHierarchy is released right after.
      IVsUIHierarchy nestedIVsUIHierarchy = Marshal.GetObjectForIUnknown(nested) as IVsUIHierarchy;
      Marshal.Release(nested);
      // Recurses into the nested hierarchy, using the cookie as the item id and passing
      // collapseSelf through unchanged.
      if (nestedIVsUIHierarchy != null)
        CollapseHierarchy(
          seUIHierarchyWindow, new VsHierarchyItem(nestedIVsUIHierarchy, (VSITEMID) cookie), collapseSelf);
    }

    public IVsUIHierarchyWindow ActivateToolWindow(bool activate)
    {
      Guid solutionExplorer = new Guid("{3AE79031-E1BC-11D0-8F78-00A0C9110057}");
      IVsWindowFrame frame;
      // FTW_fForceCreate creates the window if it does not exist yet, and a failing HRESULT is
      // asserted.
      myIvsUiShell.FindToolWindow((uint) (__VSFINDTOOLWIN.FTW_fFindFirst | __VSFINDTOOLWIN.FTW_fForceCreate), ref solutionExplorer, out frame)
        .AssertSucceeded("Could not find the Solution Explorer tool window.");

      if (frame == null)
        throw new NullReferenceException("The Solution Explorer window is Null.");

      if (activate)
        frame.Show();

      object active;
      // The frame's DocView is the window's view object; it yields null unless it implements
      // IVsUIHierarchyWindow.
      frame.GetProperty((int) __VSFPROPID.VSFPROPID_DocView, out active);
      if (active == null) return null;
      return active as IVsUIHierarchyWindow;
    }

    public bool ShowInSolutionExplorer(IProjectItem projectItem, bool activate)
    {
      // An invalid item is logged and treated as null, so the call only opens the window and
      // reports true.
      if (projectItem != null && !projectItem.IsValid())
        {
          InvalidOperationException e = new InvalidOperationException("The project item must be valid.");
          Logger.LogException(e);
          projectItem = null;
        }

      var seUIHierarchyWindow = ActivateToolWindow(activate);
      if (seUIHierarchyWindow == null) return false;

      if (projectItem == null) return true;

      // Parent folders are expanded in the reverse of GetParentFolders' order; Any stops at the
      // first folder that cannot be expanded and returns false without selecting anything.
      if (projectItem.GetParentFolders().Reverse()
        .Any(projitem => !WithUIHierarchyItem(projitem, (hieroUI, vsitemid) => (HResults) seUIHierarchyWindow.ExpandItem(hieroUI, (uint) (UIntPtr) vsitemid, EXPANDFLAGS.EXPF_ExpandFolder)))) return false;

      // Selection happens only after every ancestor has been expanded.
      if (
        !WithUIHierarchyItem(
           projectItem,
           (hieroUI, vsitemid) => (HResults) seUIHierarchyWindow.ExpandItem(hieroUI, (uint) (UIntPtr) vsitemid, EXPANDFLAGS.EXPF_SelectItem)))
        return false;
      return true;
    }
  }
}
