/*
 * A shell component that extends the Visual Studio 10+ incremental search client for Visual Studio
 * 11 and later. It stores the find-manager helper after null-checking both dependencies. It
 * reports incremental search as active when either the inherited check or
 * IsVsIncrementalSearchActive_Vs11 says so.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.VsIntegration.DevTen.TextControl;
using Microsoft.VisualStudio.Editor.Implementation;
using Microsoft.VisualStudio.PlatformUI.TextControl;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.IncrementalSearch;
using Microsoft.VisualStudio.TextManager.Interop;

namespace JetBrains.VsIntegration.DevEleven.Src.TextControl
{
  [ShellComponent]
  public partial class VsTextControlDevTenIncrementalSearchClientVs11Plus :
    VsTextControlDevTenIncrementalSearchClientVs10Plus
  {
    public static readonly string IsIncrementalSearchActive = @"IsIncrementalSearchActive";

    private readonly IVsFindManagerHelper myVsFindManagerHelper;

    public VsTextControlDevTenIncrementalSearchClientVs11Plus(
      [NotNull] IIncrementalSearchFactoryService incrementalSearchFactoryService,
      [NotNull] IVsFindManagerHelper vsFindManagerHelper)
      : base(incrementalSearchFactoryService)
    {
      if (incrementalSearchFactoryService == null)
        throw new ArgumentNullException(@"incrementalSearchFactoryService");
      if (vsFindManagerHelper == null)
        throw new ArgumentNullException(@"vsFindManagerHelper");

      myVsFindManagerHelper = vsFindManagerHelper;
    }

    protected override bool IsVsIncrementalSearchActive(IWpfTextView wpfTextView)
    {
      // The base check runs first; when it is true, the Visual Studio 11 check is skipped.
      if (base.IsVsIncrementalSearchActive(wpfTextView))
        return true;

      return IsVsIncrementalSearchActive_Vs11();
    }
  }
}
