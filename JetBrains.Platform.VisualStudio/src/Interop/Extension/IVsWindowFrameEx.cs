/*
 * Extracts text views from a window frame by querying the frame for a code window and asking that
 * window for its primary and secondary views. GetTextViewsFromWindowFrame returns every view it
 * can obtain. TryGetTextViewFromWindowFrame returns only the primary view, or ITextView.Null.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using IVsCodeWindow = Microsoft.VisualStudio.TextManager.Interop.IVsCodeWindow;
using IVsTextView=Microsoft.VisualStudio.TextManager.Interop.IVsTextView;
using ITextView = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView;
using IVsWindowFrame = JetBrains.VsIntegration.Interop.Shim.Shell.IVsWindowFrame;

namespace JetBrains.VsIntegration.Interop.Extension
{
  public static class IVsWindowFrameEx
  {
    /// <summary>
    /// - Might return an empty array if no text-views are found
    /// </summary>
    /// <param name="pFrame">The Window frame to query</param>
    public static ITextView[] GetTextViewsFromWindowFrame(this IVsWindowFrame pFrame)
    {
      pFrame.AssertNotNull();

      // Make sure we have a code window
      IVsCodeWindow vsCodeWindow = pFrame.TryQueryViewInterface<IVsCodeWindow>();
      if (vsCodeWindow != null)
      {
        // Get the primary view
        IVsTextView vsPrimaryView = null;

        // Each getter is guarded separately, so a failure while fetching the primary view still
        // lets the secondary one be returned; exceptions are dropped rather than logged.
        try
        {
          vsCodeWindow.GetPrimaryView(out vsPrimaryView);
        }
        catch (Exception ex)
        {
          Logger.DropException(ex);
        }

        // Get the secondary view
        IVsTextView vsSecondaryView = null;

        try
        {
          vsCodeWindow.GetSecondaryView(out vsSecondaryView);
        }
        catch (Exception ex)
        {
          Logger.DropException(ex);
        }

        // The result lists the primary view first and then the secondary, giving zero, one or two
        // elements. A frame without a code window, or one whose getters both fail, yields the
        // empty array.
        if (vsPrimaryView != null && vsSecondaryView != null)
          return new[] {new ITextView(vsPrimaryView), new ITextView(vsSecondaryView)};

        if (vsPrimaryView != null)
          return new[] {new ITextView(vsPrimaryView)};

        if (vsSecondaryView != null)
          return new[] {new ITextView(vsSecondaryView)};
      }

      return EmptyArray<ITextView>.Instance;
    }

    public static ITextView TryGetTextViewFromWindowFrame(this IVsWindowFrame pFrame)
    {
      pFrame.AssertNotNull();

      // Make sure we have a code window
      IVsCodeWindow vsCodeWindow = pFrame.TryQueryViewInterface<IVsCodeWindow>();
      if (vsCodeWindow == null) return ITextView.Null;

      // Get the primary view
      IVsTextView textViewNative;
      // Unlike the array version, this method catches no exception; a failed HRESULT gives
      // ITextView.Null.
      if (vsCodeWindow.GetPrimaryView(out textViewNative).SUCCEEDED())
        return new ITextView(textViewNative);

      return ITextView.Null;
    }
  }
}
