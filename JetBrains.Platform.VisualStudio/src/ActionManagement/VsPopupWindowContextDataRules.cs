/*
 * Gives popup-window contexts for Visual Studio tool windows, chosen by the window's object-kind
 * GUID. A context is created on first request for each recognized kind and then kept in a field
 * for the component's lifetime. A registered data rule returns a PopupWindowContextSource for the
 * currently selected frame. Selection-service events forward deactivation of the previous frame
 * and selection changes to the matching cached context.
 */
using System;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Interop.Events;
using VsShell = JetBrains.VsIntegration.Interop.Shim.Shell;

namespace JetBrains.VsIntegration.ActionManagement
{
  [ShellComponent]
  public class VsPopupWindowContextDataRules
  {
    [NotNull] public const string ArchitectureExplorerGuid = "{AD44982B-6881-4925-83D1-038964FFF086}";
    [NotNull] private readonly IActionManager myActionManager;
    [CanBeNull] private VsWindowPopupWindowContext myArchitectureExplorerContext;
    [CanBeNull] private VsWindowPopupWindowContext myClassViewContext;
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly IMainWindow myMainWindow;
    [CanBeNull] private VsWindowPopupWindowContext myObjectBrowserContext;
    [CanBeNull] private VsWindowPopupWindowContext mySolutionExplorerContext;
    [NotNull] private readonly WindowsMessageHookManager myWindowsMessageHookManager;

    public VsPopupWindowContextDataRules(Lifetime lifetime, IActionManager actionman, VsSelection vsSelection,
      EnvDTE.DTE dte, IActionManager actionManager, IMainWindow mainWindow,
      WindowsMessageHookManager windowsMessageHookManager, JetBrains.Threading.IThreading threading)
    {
      myLifetime = lifetime;
      myWindowsMessageHookManager = windowsMessageHookManager;
      myActionManager = actionManager;
      myMainWindow = mainWindow;
      // The rule is registered on the actionman parameter, while the separate actionManager
      // parameter is the one stored and handed to the contexts.
      actionman.DataContexts.RegisterDataRule(lifetime,
        new AmbientSelectionMainThreadDataRule<PopupWindowContextSource>("ContextInActiveToolWindow",
          JetBrains.UI.DataConstants.PopupWindowContextSource, threading,
          context =>
          {
            VsWindowPopupWindowContext popupWindowContext = TryGetActivePopupWindowContext(vsSelection, dte);
            // When the selected frame has no recognized kind, the rule yields null. Otherwise the
            // source ignores the lifetime it is given and always returns the same cached context.
            return popupWindowContext.IfNotNull(ctx => new PopupWindowContextSource(l => ctx));
          }));

      // Only the frame that lost selection is handled; its context, if one exists, is told to
      // deactivate.
      vsSelection.SelectedWindowFrame.Change.Advise(lifetime, args =>
      {
        VsShell.IVsWindowFrame oldWindow = args.GetOldOrNull();
        if (oldWindow.IsNotNull)
        {
          VsWindowPopupWindowContext pwc = TryGetPopupWindowContext(oldWindow, dte);
          if (pwc != null)
            pwc.OnDeactivate();
        }
      });

      // Selection changes reach only the context of the currently selected frame, and nothing
      // happens when that frame has no context.
      vsSelection.SelectionChanged.Advise(lifetime, () => TryGetActivePopupWindowContext(vsSelection, dte).WithNotNull(pwc => pwc.OnSelectionChanged()));
    }

    [CanBeNull]
    private VsWindowPopupWindowContext TryGetActivePopupWindowContext(VsSelection vsSelection, EnvDTE.DTE dte)
    {
      VsShell.IVsWindowFrame window = vsSelection.SelectedWindowFrame.Value;
      return window.IsNotNull ? TryGetPopupWindowContext(window, dte) : null;
    }


    [CanBeNull]
    private VsWindowPopupWindowContext TryGetPopupWindowContext(VsShell.IVsWindowFrame vsWindowFrame, EnvDTE.DTE dte)
    {
      vsWindowFrame.AssertNotNull();
      // Frames that report no object kind never get a context.
      Guid? guid = vsWindowFrame.TryGetWindowObjectKind();
      if (!guid.HasValue)
        return null;

      // The GUID is converted to upper-case braced form so it matches the upper-case literals in
      // the cases below.
      string id = guid.Value.ToString("B").ToUpperInvariant();
      switch (id)
      {
        case "{3AE79031-E1BC-11D0-8F78-00A0C9110057}":
          // This case alone builds the solution-window subclass. Each case looks up the DTE window
          // by the same GUID string and creates its context only once, tied to the component
          // lifetime.
          return mySolutionExplorerContext ??
                 (mySolutionExplorerContext =
                  new VsSolutionWindowPopupWindowContext(myLifetime, dte.Windows.Item("{3AE79031-E1BC-11D0-8F78-00A0C9110057}"),
                    myActionManager, myMainWindow, myWindowsMessageHookManager));
        case "{269A02DC-6AF8-11D3-BDC4-00C04F688E50}":
          return myObjectBrowserContext ??
                 (myObjectBrowserContext =
                  new VsWindowPopupWindowContext(myLifetime, dte.Windows.Item("{269A02DC-6AF8-11D3-BDC4-00C04F688E50}"),
                    myActionManager, myMainWindow, myWindowsMessageHookManager));
        case "{C9C0AE26-AA77-11D2-B3F0-0000F87570EE}":
          return myClassViewContext ??
                 (myClassViewContext =
                  new VsWindowPopupWindowContext(myLifetime, dte.Windows.Item("{C9C0AE26-AA77-11D2-B3F0-0000F87570EE}"),
                    myActionManager, myMainWindow, myWindowsMessageHookManager));
        case ArchitectureExplorerGuid:
          return myArchitectureExplorerContext ??
                 (myArchitectureExplorerContext =
                  new VsWindowPopupWindowContext(myLifetime, dte.Windows.Item(ArchitectureExplorerGuid), myActionManager,
                    myMainWindow, myWindowsMessageHookManager));
      }
      // Any other window kind has no popup context.
      return null;
    }
  }
}
