/*
 * Shell component that, on construction, registers a Whidbey text view shim factory with the
 * shared factory service, passing the threading, message hook and popup context services into the
 * factory.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Platform.CommonServices.TextControlServices;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.PopupWindowManager;

namespace JetBrains.VsIntegration.Whidbey.TextControl.TextViewShimImpl
{
  [ShellComponent]
  class VsTextViewShimImplementationComponentWhidbey
  {
    public VsTextViewShimImplementationComponentWhidbey(
      [NotNull] Lifetime lifetime,
      [NotNull] IThreading threading,
      [NotNull] WindowsMessageHookManager windowsMessageHookManager,
      [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (threading == null)
        throw new ArgumentNullException("threading");
      if (windowsMessageHookManager == null)
        throw new ArgumentNullException("windowsMessageHookManager");
      if (mainWindowPopupWindowContext == null)
        throw new ArgumentNullException("mainWindowPopupWindowContext");

      // The registration's result goes to the lifetime, which disposes it when the lifetime ends.
      lifetime.AddDispose(
        SVsTextViewShimImplementationFactoryService
          .GetInstance()
          .RegisterVsTextViewShimImplementationFactory(
           new VsTextViewShimImplementationFactoryWhidbey(
             threading, windowsMessageHookManager, mainWindowPopupWindowContext),
            1.0));
    }
  }
}
