/*
 * Creates VsToolWindowFrame instances for tool window descriptors and keeps the Active and Visible
 * values of those frames in step with Visual Studio's selection. Each created frame is stored in
 * myFrames, and when the selected window frame changes, the persistence slot GUID of the new frame
 * is compared with each stored frame's Guid to pick the active one. Pane ids added to the static
 * VsToolWindowFrame.CreatedPanes list, which pane creation fills, are reported through
 * FrameRequired, and IsFrameRequired answers from the same list.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.ToolWindowManagement;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Events;
using JetBrains.VsIntegration.WindowManagement;
using JetBrains.VsIntegration.UndoManager;
using VSSELELEMID = JetBrains.VsIntegration.Interop.Declarations.VsShell.VSSELELEMID;

namespace JetBrains.VsIntegration.ToolWindowManagement
{
  [ShellComponent]
  public class VsTopLevelToolWindowFrameFactory : TopLevelToolWindowFrameFactory
  {
    private readonly IVsUIShell myVsUiShell;
    private readonly IThreading myLocks;
    private readonly IColorThemeManager myThemeManager;
    private readonly VsOleUndoManagerFactory myOleUndoManagerFactory;
    private readonly IVsToolWindowIconResourceIds myToolWindowIconResourceIds;
    /// <summary>
    /// Frames made by CreateTopLevelFrame; ElementValueChanged walks this list to set which one is
    /// active.
    /// </summary>
    private readonly List<VsToolWindowFrame> myFrames = new List<VsToolWindowFrame>();

    public VsTopLevelToolWindowFrameFactory(Lifetime lifetime,
      IVsUIShell vsUiShell,
      IThreading locks,
      VsSelection vsSelection,
      VsOleUndoManagerFactory oleUndoManagerFactory,
      [NotNull] IVsToolWindowIconResourceIds toolWindowIconResourceIds,
      IColorThemeManager themeManager)
      : base(lifetime)
    {
      if (toolWindowIconResourceIds == null) 
        throw new ArgumentNullException("toolWindowIconResourceIds");

      myVsUiShell = vsUiShell;
      myLocks = locks;
      myThemeManager = themeManager;
      myOleUndoManagerFactory = oleUndoManagerFactory;
      myToolWindowIconResourceIds = toolWindowIconResourceIds;
      vsSelection.ElementValueChanged.Advise(lifetime, ElementValueChanged);    
      VsToolWindowFrame.CreatedPanes.ForEachItem(lifetime,
        (lt, id) => FrameRequired.Fire(id));
    }

    private void ElementValueChanged(VsSelection.ElementValueChangedEventArgs obj)
    {
      if (obj.ElementId != VSSELELEMID.SEID_WindowFrame)
        return;

      // If the new value is not an IVsWindowFrame, guid keeps Guid.Empty, and that is the value
      // each frame's Guid is compared with.
      Guid guid = Guid.Empty;
      var windowFrame = obj.ValueNew as IVsWindowFrame;
      if (windowFrame != null)
        windowFrame.GetGuidProperty((int)__VSFPROPID.VSFPROPID_GuidPersistenceSlot, out guid);

      foreach (VsToolWindowFrame frame in myFrames)
      {
        // The matching frame is made visible as well as active; every other frame only loses
        // Active, and its Visible value is left as it was.
        bool active = guid.Equals(frame.Guid);
        if (active)
          frame.Visible.Value = true;
        frame.Active.Value = active;
      }
    }

    public override TopLevelToolWindowFrameBase CreateTopLevelFrame(Lifetime lifetime, ToolWindowDescriptor toolWindowDescriptor)
    {
      // A descriptor with no known icon resource gets 0 through the ?? fallback.
      int? iconResourceId = myToolWindowIconResourceIds.TryGetIconResourceId(toolWindowDescriptor.Id.ProductNeutralId);
      VsToolWindowFrame result = new VsToolWindowFrame(lifetime, iconResourceId ?? 0, toolWindowDescriptor,
        myVsUiShell, myLocks, myOleUndoManagerFactory);
      // Registered with the frame's own lifetime rather than the factory's.
      myFrames.Add(lifetime, result);
      return result;
    }

    public override bool IsFrameRequired(ToolWindowDescriptor toolWindowDescriptor)
    {
      // True only for ids whose pane VsToolWindowFrame has already created and added to
      // CreatedPanes.
      return VsToolWindowFrame.CreatedPanes.Contains(toolWindowDescriptor.Id);
    }
  }
}
