using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.ToolWindowManagement;
using JetBrains.Util;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.VsIntegration.WindowManagement;
using JetBrains.VsIntegration.UndoManager;

namespace JetBrains.VsIntegration.ToolWindowManagement
{
  /// <summary>
  /// This class represents a ToolWindowFrame wrapped into a Visual Studio
  /// window frame.  This frame is actually a tab with a WinFormsToolWindowPane
  /// content put onto the tabs host window. The wrapped ToolWindowFrame will
  /// only reveal its state to the outside through proper activation of this
  /// frame and its own visibility.
  /// </summary>
  public class VsToolWindowFrame : TopLevelToolWindowFrameBase, IVsWindowFrameNotify, IVsWindowFrameNotify2
  {
    #region Private Fields

    /// <summary>
    /// Creation flags for every pane made here; the constructor and CreateToolWindow both use them,
    /// so they must stay equal for panes found later by guid to behave alike.
    /// </summary>
    private const __VSCREATETOOLWIN VSTOOLWIN_CREATE_FLAGS = (__VSCREATETOOLWIN)589824;

    /// <summary>
    /// Static, so it lists every pane created in the process, not per frame; the factory fires
    /// FrameRequired for each entry.
    /// </summary>
    private static readonly IListEvents<ToolWindowId> ourCreatedPanes = new ListEvents<ToolWindowId>("CreatedPanes");
    private readonly IVsWindowFrame myVsWindowFrame;
    private readonly ToolWindowPaneBase myToolWindowPane;
    private readonly Guid myGuid;
    private readonly VsOleUndoManagerFactory myOleUndoManagerFactory;

    private bool myOleUndoManagerRequested;
    private IOleUndoManager myOleUndoManager;

    #endregion

    /// <summary>
    /// The factory is asked at most once per frame; a null result is kept and returned from then on
    /// without asking again.
    /// </summary>
    public IOleUndoManager GetOleUndoManager()
    {
      if (!myOleUndoManagerRequested)
      {
        myOleUndoManagerRequested = true;
        myOleUndoManager = myOleUndoManagerFactory.TryCreateUndoManager();
      }
      return myOleUndoManager;
    }

    #region Ctor

    public VsToolWindowFrame(
      Lifetime lifetime,
      int iconResourceId,
      ToolWindowDescriptor toolWindowDescriptor,
      IVsUIShell vsUiShell,
      IThreading locks,
      VsOleUndoManagerFactory oleUndoManagerFactory)
      : base(lifetime, locks)
    {
      myOleUndoManagerFactory = oleUndoManagerFactory;
      // The guid comes from the tool window id, so the same id always finds the same IDE slot and
      // persisted layout.
      myGuid = ToolWindowGuidGenerator.GetToolWindowGuid(toolWindowDescriptor.Id);
      try
      {
        var emptyGuid = Guid.Empty;
        // A copy is passed by ref so the COM calls cannot change myGuid.
        var guid = new Guid(myGuid.ToByteArray());
        // try to find already created toolwindow
        vsUiShell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fFindFirst, ref guid, out myVsWindowFrame);
        // if not found, create new
        myToolWindowPane = CreateToolWindowPane(toolWindowDescriptor.Id);
        // Only create when FindToolWindow found nothing; otherwise the existing frame is reused
        // with the pane looked up by id.
        if (myVsWindowFrame == null)
        {
          int rc = vsUiShell.CreateToolWindow(
            (uint)VSTOOLWIN_CREATE_FLAGS,
            0,
            myToolWindowPane,
            ref emptyGuid,
            ref guid,
            ref emptyGuid,
            null,
            toolWindowDescriptor.Text,
            null,
            out myVsWindowFrame);

          // A failed HRESULT throws here and is only logged by the catch below, leaving
          // myVsWindowFrame null; Show and Close check for that.
          Marshal.ThrowExceptionForHR(rc);
        }

        // set this reference to provide a chance to realize it in QueryService implementation in pane object
        myToolWindowPane.WindowFrame = this;

        // Each title change is pushed to the IDE caption for as long as the lifetime lasts.
        myTitle.ForEachValue(lifetime, (lt, title) =>
                                      myVsWindowFrame.SetProperty((int) __VSFPROPID.VSFPROPID_Caption, title));
        myCurrentControl.FlowInto(lifetime, myToolWindowPane.HostedControl);

        // Registering this object as view helper is what routes the IVsWindowFrameNotify calls
        // (OnShow, OnSize) to it.
        myVsWindowFrame.SetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, this);
        myVsWindowFrame.SetProperty((int)__VSFPROPID.VSFPROPID_BitmapResource, iconResourceId);
        myVsWindowFrame.SetProperty((int)__VSFPROPID.VSFPROPID_BitmapIndex, 0);

        
        // workaround for issue RSRP-147258
        // OnShow and OnSize events on IVsWindowFrame are sometimes not fired at all if
        // tool-window tab is clicked after a while (about 30s). This happens in both old VS2003
        // and latest VS2008 versions. It looks like window frame is properly shown, but doesn't
        // get any show notifications.
        // As workaround we get shown status here
        int visible;
        // IsOnScreen reports 1 when shown; any other value counts as hidden.
        myVsWindowFrame.IsOnScreen(out visible);
        OnVisibilityChange(visible == 1);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    #endregion

    internal static IListEvents<ToolWindowId> CreatedPanes
    {
      get { return ourCreatedPanes; }
    }

    private static readonly Dictionary<ToolWindowId, ToolWindowPaneBase> ourIdToPaneMap = 
      new Dictionary<ToolWindowId, ToolWindowPaneBase>();

    /// <summary>
    /// One pane per id for the whole process, kept under an eternal lifetime; only the first
    /// request for an id adds it to CreatedPanes.
    /// </summary>
    private static ToolWindowPaneBase CreateToolWindowPane(ToolWindowId id)
    {
      return CollectionUtil.GetOrCreateValue(ourIdToPaneMap, id, () =>
                                                                   {
                                                                     var toolWindowPane = new WinFormsToolWindowPane(EternalLifetime.Instance);
                                                                     toolWindowPane.UserControl.Name = id.StringId;
                                                                     ourCreatedPanes.Add(id);
                                                                     return toolWindowPane;
                                                                   });
    }

    /// <summary>
    /// Creates the IDE frame for a pane without a wrapper, so the pane exists and is listed in
    /// CreatedPanes before any frame object asks for it; the HRESULT is ignored.
    /// </summary>
    public static void CreateToolWindow(IVsUIShell vsUiShell, ToolWindowId id, Guid persistenceGuid, string defaultCaption)
    {
      var emptyGuid = Guid.Empty;

      IVsWindowFrame frame;
      ToolWindowPaneBase toolWindowPane = CreateToolWindowPane(id);
      vsUiShell.CreateToolWindow((uint)VSTOOLWIN_CREATE_FLAGS, 0, toolWindowPane, ref emptyGuid, ref persistenceGuid, ref emptyGuid, null, defaultCaption, null, out frame);
    }

    #region ToolWindowFrameBase Members

    public override void Show(bool activate = true)
    {
      if (myVsWindowFrame == null)
        return;

      // Calling show will interrupt the user typing if we send focus to a toolwindow, for example after a toolwindow is pinned.
      if (activate)
        myVsWindowFrame.Show();
      else
        myVsWindowFrame.ShowNoActivate();
    }

    #endregion

    #region Visibility hack (for non-events from Visual Studio)

    /// <summary>
    /// This method is used to fire Visible/Active properties' changes based on IVsWindowFrame
    /// raw events: OnShow and OnSize.
    /// </summary>
    private void OnVisibilityChange(bool shown)
    {
      // Hiding also clears Active, since a window that is not on screen cannot be the active one.
      myWindowFrame.IsVisibleOnScreen.Value = shown;
      Visible.Value = shown;
      if (!shown)
        Active.Value = false;
    }
    #endregion

    public override void Close()
    {
      if (myVsWindowFrame != null)
        myVsWindowFrame.Hide();
    }

    #region IVsWindowFrameNotify Members

    /// <summary>
    /// Runs later via the reentrancy guard if called during other work; after the lifetime ends the
    /// notification is dropped.
    /// </summary>
    public int OnShow(int fShow)
    {
      if (myLifetime.IsTerminated)
        return 0;

      ReentrancyGuardEx.ExecuteOrQueue(myLocks.ReentrancyGuard, myLifetime, "OnShow", () =>
        {
          var fFrameShow = (__FRAMESHOW) fShow;
          // Only these three show states count as visible; every other value, including minimise
          // and tab deactivation, hides the window.
          var visible = fFrameShow == __FRAMESHOW.FRAMESHOW_WinShown
                        || fFrameShow == __FRAMESHOW.FRAMESHOW_TabActivated
                        || fFrameShow == __FRAMESHOW.FRAMESHOW_WinRestored;
          OnVisibilityChange(visible);
        });

      return 0;
    }

    public int OnMove()
    {
      return 0;
    }

    public int OnSize()
    {
      if (myLifetime.IsTerminated)
        return 0;

      ReentrancyGuardEx.ExecuteOrQueue(myLocks.ReentrancyGuard, myLifetime, "OnSize", () =>
        {
          Guid pGuidRelativeTo;
          int x, y, cx, cy;
          var pos = new VSSETFRAMEPOS[1];
          myVsWindowFrame.GetFramePos(pos, out pGuidRelativeTo, out x, out y, out cx, out cy);
          // A zero position kind from GetFramePos is taken as shown; nothing here reports hidden,
          // OnShow does that.
          if (pos[0] == 0)
          {
            OnVisibilityChange(true);
          }
        });
      return 0;
    }

    public int OnDockableChange(int fDockable)
    {
      return 0;
    }

    public int OnClose(ref uint pgrfSaveOptions)
    {
      return 0;
    }

    #endregion

    public Guid Guid
    {
      get { return myGuid; }
    }
  }
}
