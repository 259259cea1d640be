namespace JetBrains.VsIntegration.WindowManagement
{
  using System;
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.CommonControls;
  using JetBrains.UI.WindowManagement;
  using JetBrains.VsIntegration.Interop.Shim.Shell;

  [ShellComponent]
  public class VsFrameFocusHelper : IFrameFocusHelper
  {
    private readonly IVsMonitorSelection myVsMonitorSelection;
    private readonly FocusManager myFocusManager;

    public VsFrameFocusHelper(IVsMonitorSelection vsMonitorSelection, FocusManager focusManager)
    {
      myVsMonitorSelection = vsMonitorSelection;
      myFocusManager = focusManager;
    }

    /// <summary>
    /// Runs nested with focus-change notifications suppressed, then reselects the IDE window frame
    /// that was active beforehand.
    /// </summary>
    public void KeepCurrentFrame([NotNull] Action nested)
    {
      if (nested == null)
        throw new ArgumentNullException("nested");

      var oldFilter = myFocusManager.Filter;
      // Captured before nested runs, so the original frame can be restored even if nested throws.
      var selectedWindowFrame = myVsMonitorSelection.GetSelectedWindowFrame();
      myFocusManager.Filter = ourEmptyFilter;

      try
      {
        nested();
      }
      finally
      {
        if (selectedWindowFrame.IsNotNull)
          selectedWindowFrame.Show();

        // Restored last, so listeners are not told of the Show call's focus change either, as they
        // were not told of nested's; the filter holds back notices only, Show still moves focus.
        myFocusManager.Filter = oldFilter;
      }
    }

    /// <summary>
    /// Rejects every focus change while installed.
    /// </summary>
    private static readonly FocusManager.FocusChangedFilter ourEmptyFilter = (hwnd, isSubWindow, handler) => false;
  }
}
