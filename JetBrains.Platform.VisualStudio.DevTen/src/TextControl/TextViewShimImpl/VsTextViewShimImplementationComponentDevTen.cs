/*
 * Registers the editor text-view factory with the shared factory service when the shell component
 * is built. The constructor checks its four dependencies, passes three of them to a new
 * VsTextViewShimImplementationFactoryDevTen, and uses the lifetime only to remove the registration
 * again.
 */
namespace JetBrains.VsIntegration.DevTen.TextControl.TextViewShimImpl
{
  using System;
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.DataFlow;
  using JetBrains.Platform.CommonServices.TextControlServices;
  using JetBrains.UI.Application;
  using JetBrains.UI.PopupWindowManager;
  using JetBrains.Util.Lazy;
  using Microsoft.VisualStudio.Editor;

  /// <summary>
  /// The class keeps no fields, so all of its work happens in the constructor.
  /// </summary>
  [ShellComponent]
  internal class VsTextViewShimImplementationComponentDevTen
  {
    public VsTextViewShimImplementationComponentDevTen([NotNull] Lifetime lifetime,
                                                       [NotNull] JetBrains.Util.Lazy.Lazy<IVsEditorAdaptersFactoryService> vsEditorAdaptersFactoryService,
                                                       [NotNull] WindowsMessageHookManager windowsMessageHookManager, [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext)
    {
      // The null checks run before registering, so a missing dependency throws
      // ArgumentNullException and no factory is registered.
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      // The Lazy wrapper is only checked here and is not evaluated, so the factory receives it
      // unresolved.
      if (vsEditorAdaptersFactoryService == null)
        throw new ArgumentNullException("vsEditorAdaptersFactoryService");
      if (windowsMessageHookManager == null)
        throw new ArgumentNullException("windowsMessageHookManager");
      if (mainWindowPopupWindowContext == null)
        throw new ArgumentNullException("mainWindowPopupWindowContext");

      // Registers the editor-integration factory with priority 1. The registration is disposed
      // when the shell lifetime ends.
      lifetime.AddDispose(SVsTextViewShimImplementationFactoryService.GetInstance().RegisterVsTextViewShimImplementationFactory(
        new VsTextViewShimImplementationFactoryDevTen(vsEditorAdaptersFactoryService, windowsMessageHookManager, mainWindowPopupWindowContext), 1));
    }
  }
}
