/*
 * Builds the Visual Studio text view shim implementations for this integration layer. The
 * constructor checks and stores three shared services: threading, the window message hook manager
 * and the main window popup context. Each call to CreateInstance passes the same three services to
 * a new shim.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using IVsTextView=Microsoft.VisualStudio.TextManager.Interop.IVsTextView;
using JetBrains.UI.PopupWindowManager;

namespace JetBrains.VsIntegration.Whidbey.TextControl.TextViewShimImpl
{
  internal class VsTextViewShimImplementationFactoryWhidbey : Platform.CommonServices.TextControlServices.IVsTextViewShimImplementationFactory
  {
    readonly JetBrains.UI.PopupWindowManager.MainWindowPopupWindowContext myMainWindowPopupWindowContext;
    readonly JetBrains.Threading.IThreading myThreading;
    readonly  JetBrains.UI.Application.WindowsMessageHookManager myWindowsMessageHookManager;

    public VsTextViewShimImplementationFactoryWhidbey(
      [NotNull]JetBrains.Threading.IThreading threading,
      [NotNull] JetBrains.UI.Application.WindowsMessageHookManager windowsMessageHookManager,
      [NotNull]JetBrains.UI.PopupWindowManager.MainWindowPopupWindowContext mainWindowPopupWindowContext)
    {
      // The NotNull annotations are only hints, so each argument is also checked here and a null
      // fails fast in the constructor.
      if (threading == null)
        throw new ArgumentNullException("threading");
      if (windowsMessageHookManager == null)
        throw new ArgumentNullException("windowsMessageHookManager");
      if (mainWindowPopupWindowContext == null)
        throw new ArgumentNullException("mainWindowPopupWindowContext");

      myThreading = threading;
      myWindowsMessageHookManager = windowsMessageHookManager;
      myMainWindowPopupWindowContext = mainWindowPopupWindowContext;
    }

    /// <summary>
    /// This is an explicit interface implementation, so it can be called only through
    /// IVsTextViewShimImplementationFactory. Every call builds a new shim object, and instances are
    /// never cached or reused.
    /// </summary>
    Platform.CommonServices.TextControlServices.IVsTextViewShimImplementation Platform.CommonServices.TextControlServices.IVsTextViewShimImplementationFactory.CreateInstance(IVsTextView vsTextViewRaw)
    {
      // The raw interop view is wrapped in the shim-namespace IVsTextView, which has the same
      // name, before it is handed over.
      return new VsTextViewShimImplementationWhidbey(new JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView(vsTextViewRaw), myThreading, myWindowsMessageHookManager, myMainWindowPopupWindowContext);
    }
  }
}
