/*
 * Reports whether the editor's own incremental search is running in a WPF text view. It asks the
 * editor's incremental search factory for that view's search and checks IsActive. This lets
 * callers tell when the editor's search owns the view.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.IncrementalSearch;

namespace JetBrains.VsIntegration.DevTen.TextControl
{
  [ShellComponent]
  public class VsTextControlDevTenIncrementalSearchClientVs10Plus : IVsTextControlDevTenIncrementalSearchClient
  {
    private readonly IIncrementalSearchFactoryService myIncrementalSearchFactoryService;


    public VsTextControlDevTenIncrementalSearchClientVs10Plus([NotNull] IIncrementalSearchFactoryService incrementalSearchFactoryService)
    {
      if (incrementalSearchFactoryService == null) throw new ArgumentNullException("incrementalSearchFactoryService");
      
      myIncrementalSearchFactoryService = incrementalSearchFactoryService;
    }

    /// <summary>
    /// Derived components can override this check. A view that has no search instance counts as
    /// inactive.
    /// </summary>
    protected virtual bool IsVsIncrementalSearchActive([NotNull] IWpfTextView wpfTextView)
    {
      if (wpfTextView == null) throw new ArgumentNullException("wpfTextView");

      var instance = myIncrementalSearchFactoryService.GetIncrementalSearch(wpfTextView);
      return instance != null && instance.IsActive;
    }

    #region IVsTextControlDevTenIncrementalSearchClient members

    /// <summary>
    /// The interface member checks for null again and calls the virtual method, so overrides also
    /// apply to calls made through the interface.
    /// </summary>
    bool IVsTextControlDevTenIncrementalSearchClient.IsVsIncrementalSearchActive([NotNull] IWpfTextView wpfTextView)
    {
      if (wpfTextView == null) throw new ArgumentNullException("wpfTextView");

      return IsVsIncrementalSearchActive(wpfTextView);
    }

    #endregion
  }
}
