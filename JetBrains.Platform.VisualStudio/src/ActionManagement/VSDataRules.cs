/*
 * Registers, for the given lifetime, three data rules on the action manager's data contexts, each
 * wrapped in AmbientSelectionMainThreadDataRule with the threading service. One maps the items
 * selected in the VS hierarchy to project model elements, one yields a ReferencesFolder when a
 * selected non-automation item looks like a references node, and one yields the OLE undo manager
 * of the active tool window. Each computation returns null when nothing applies, and the two
 * selection-based ones read the current selection through IVsMonitorSelection and the current
 * solution from VSSolutionManager.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.ProjectModel.model2.References;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using JetBrains.Threading;
using JetBrains.UI.ToolWindowManagement;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using JetBrains.VsIntegration.ProjectModel;
using JetBrains.Util;
using System.Linq;
using JetBrains.VsIntegration.ToolWindowManagement;
using JetBrains.VsIntegration.UndoManager;
using IVsMonitorSelection = JetBrains.VsIntegration.Interop.Shim.Shell.IVsMonitorSelection;
using VSITEMID = JetBrains.VsIntegration.Interop.Declarations.VsShell.VSITEMID;
using ProjectModelDataConstants = JetBrains.ProjectModel.DataContext.DataConstants;
using VsUndoDataConstants = JetBrains.VsIntegration.UndoManager.DataConstants;

namespace JetBrains.VsIntegration.ActionManagement
{
  [ShellComponent]
  public class VsDataRules
  {
    #region DataRules

    public VsDataRules(Lifetime lifetime, IActionManager actionman,
      IVsMonitorSelection vsMonitorSelection, IVsSolution vsSolution,
      ToolWindowManager toolWindowManager, VSSolutionManager vsSolutionManager,
      IThreading threading)
    {
      actionman.DataContexts.RegisterDataRule(lifetime, new AmbientSelectionMainThreadDataRule<IProjectModelElement[]>("VsHierarchyFromVsMonitorSelection", ProjectModelDataConstants.PROJECT_MODEL_ELEMENTS, threading,
        context => GetProjectModelElements(context, vsMonitorSelection, vsSolution, vsSolutionManager)));

      actionman.DataContexts.RegisterDataRule(lifetime, new AmbientSelectionMainThreadDataRule<ReferencesFolder>("GetReferencesFolder", ProjectModelDataConstants.REFERENCES_FOLDER, threading,
        context => GetReferencesFolder(vsMonitorSelection, vsSolution, vsSolutionManager)));

      actionman.DataContexts.RegisterDataRule(lifetime, new AmbientSelectionMainThreadDataRule<IOleUndoManager>("GetOleUndoManagerFromToolWindow", VsUndoDataConstants.OleUndoManager, threading,
        context => GetOleUndoManagerFromToolWindow(toolWindowManager)));
    }

    #region TransientReferencesFolder

    /// <summary>
    /// The first selected item that passes the checks decides the result; the ReferencesFolder
    /// wraps the project at the root of that item's hierarchy, not the folder node itself.
    /// </summary>
    private static ReferencesFolder GetReferencesFolder(IVsMonitorSelection vsMonitorSelection, IVsSolution vsSolution, VSSolutionManager vsSolutionManager)
    {
      var hitems = vsMonitorSelection.GetCurrentSelection(vsSolution);
      var solution = vsSolutionManager.CurrentSolution;
      if (solution == null)
        return null;

      foreach (VsHierarchyItem hitem in hitems)
      {
        // Items exposing an automation object are skipped, so only items without one are
        // considered.
        object extObject = hitem.GetProperty<object>(VSHPROPID.VSHPROPID_ExtObject);
        if (extObject != null)
        {
          // Only non-VS items are interesting for us (VS don't know alsou about references folders)
          continue;
        }
        int icon = hitem.GetProperty<int>(VSHPROPID.VSHPROPID_IconIndex);
        String name = hitem.GetName();

        // Icon or Name prerequisite: references is a VS [SpecialFileFolder]
        if (name != "References" && icon != 8)
        {
          continue;
        }

        var projectModelSynchronizer = vsSolutionManager.GetProjectModelSynchronizer(solution);
        // Mapping the root without further checks can yield a non-project element, in which case
        // the loop moves on to the next selected item.
        var referencesFolder = projectModelSynchronizer.GetProjectItemByHierarchyItem(hitem.GetItem(VSITEMID.VSITEMID_ROOT), false) as IProject;
        if (referencesFolder!=null)
          return new ReferencesFolder(referencesFolder);
      }

      return null;
    }

    #endregion

    #region OleUndoManager

    /// <summary>
    /// Uses the first tool window class whose Active value is true; returns null when none is
    /// active or its frame is not a VsToolWindowFrame.
    /// </summary>
    static IOleUndoManager GetOleUndoManagerFromToolWindow(ToolWindowManager toolWindowManager)
    {
      ToolWindowClass soe = toolWindowManager.Classes.Classes.FirstOrDefault(x => x.Active.Value);
      if (soe == null)
        return null;
      
      var frame = soe.Frame as VsToolWindowFrame;
      if (frame == null)
        return null;

      return frame.GetOleUndoManager();
    }

    #endregion

    #region VsHierarchyFromVsMonitorSelection

    #region Public Data Rule
    /// <summary>
    /// Public so it can be called outside the data rule; any exception from the lookup is logged
    /// and yields null, and an empty match also yields null rather than an empty array.
    /// </summary>
    public static IProjectModelElement[] GetProjectModelElements([NotNull] IDataContext context, IVsMonitorSelection vsMonitorSelection, IVsSolution vsSolution, VSSolutionManager vsSolutionManager)
    {
      if (context == null)
        throw new ArgumentNullException("context");

      List<IProjectModelElement> result = null;

      var solution = vsSolutionManager.CurrentSolution;
      if (solution != null)
      {
        try
        {
          List<IProjectModelElement> items = GetProjectModelElementsCore(solution, vsMonitorSelection, vsSolution, vsSolutionManager);
          if (items != null && items.Any())
          {
            // result is still null at this point, so items itself becomes the result.
            if (result == null)
              result = items;
            else
              result.AddRange(items);
          }
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
      }
      return result != null && result.Any() ? result.ToArray() : null;
    }
    #endregion

    /// <summary>
    /// Returns null only when the solution has no project model synchronizer; otherwise a possibly
    /// empty list with selected items that do not map to a project item left out.
    /// </summary>
    [CanBeNull]
    private static List<IProjectModelElement> GetProjectModelElementsCore([NotNull] ISolution solution, IVsMonitorSelection vsMonitorSelection, IVsSolution vsSolution, VSSolutionManager vsSolutionManager)
    {
      if (solution == null)
        throw new ArgumentNullException("solution");

      var hitems = vsMonitorSelection.GetCurrentSelection(vsSolution);

      var pms = vsSolutionManager.GetProjectModelSynchronizer(solution);
      if (pms == null) return null;
      return hitems.SelectNotNull(hitem=>pms.TryGetProjectItemByHierarchyItem(hitem, true)).ToList();
    }

    #endregion

    #endregion
  }
}
