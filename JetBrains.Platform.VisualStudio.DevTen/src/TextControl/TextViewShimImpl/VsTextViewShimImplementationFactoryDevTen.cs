/*
 * Builds one shim implementation per raw Visual Studio text view and passes each one the same
 * three services, which it receives and null-checks once. The adapters service is wrapped in a
 * Lazy, so it is only resolved when the first instance is created.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Platform.CommonServices.TextControlServices;
using JetBrains.UI.Application;
using JetBrains.UI.PopupWindowManager;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using Microsoft.VisualStudio.Editor;
#pragma warning disable 1591

namespace JetBrains.VsIntegration.DevTen.TextControl.TextViewShimImpl
{
  internal class VsTextViewShimImplementationFactoryDevTen : IVsTextViewShimImplementationFactory
  {
    private readonly MainWindowPopupWindowContext myMainWindowPopupWindowContext;

    /// <summary>
    /// Value is read inside CreateInstance and not in the constructor, so the service is not
    /// resolved until a text view actually needs a shim.
    /// </summary>
    private readonly JetBrains.Util.Lazy.Lazy<IVsEditorAdaptersFactoryService> myVsEditorAdaptersFactoryService;
    private readonly WindowsMessageHookManager myWindowsMessageHookManager;

    public VsTextViewShimImplementationFactoryDevTen(
      [NotNull] JetBrains.Util.Lazy.Lazy<IVsEditorAdaptersFactoryService> vsEditorAdaptersFactoryService,
      [NotNull] WindowsMessageHookManager windowsMessageHookManager,
      [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext)
    {
      if (vsEditorAdaptersFactoryService == null)
        throw new ArgumentNullException("vsEditorAdaptersFactoryService");

      if (windowsMessageHookManager == null)
        throw new ArgumentNullException("windowsMessageHookManager");

      if (mainWindowPopupWindowContext == null)
        throw new ArgumentNullException("mainWindowPopupWindowContext");

      myVsEditorAdaptersFactoryService = vsEditorAdaptersFactoryService;
      myWindowsMessageHookManager = windowsMessageHookManager;
      myMainWindowPopupWindowContext = mainWindowPopupWindowContext;
    }

    #region Implementation of IVsTextViewShimImplementationFactory

    IVsTextViewShimImplementation
      IVsTextViewShimImplementationFactory.CreateInstance(Microsoft.VisualStudio.TextManager.Interop.IVsTextView vsTextViewRaw)
    {
      // Each call wraps the raw view in a new IVsTextView and builds a new shim; nothing is
      // cached, so the caller owns and disposes every instance it gets.
      return new VsTextViewShimImplementationDevTen(new IVsTextView(vsTextViewRaw),
        myVsEditorAdaptersFactoryService.Value, myWindowsMessageHookManager, myMainWindowPopupWindowContext);
    }

    #endregion
  }
}
