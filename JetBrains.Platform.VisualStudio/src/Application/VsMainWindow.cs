/*
 * Exposes the Visual Studio main window as an IWin32Window, for example as a dialog owner. The
 * handle is looked up again through DTE on every read of Handle.
 */
using System;
using System.Windows.Forms;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Application;
using JetBrains.Util;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Application
{
  internal class VsMainWindow : IMainWindow, IWin32Window
  {
    private readonly RawVsServiceProvider myVsServiceProvider;

    IntPtr IWin32Window.Handle
    {
      get
      {
        // Any failure, including COM errors from DTE, is logged and yields IntPtr.Zero, so callers
        // get "no window" and never an exception.
        try
        {
          DTE dte = IServiceProviderEx.TryGetService<SDTE, DTE>(myVsServiceProvider.Value);
          if(dte == null)
            return IntPtr.Zero;
          Window mainWindow = dte.MainWindow;
          if(mainWindow == null)
            return IntPtr.Zero;
          IntPtr hwnd = (IntPtr)mainWindow.HWnd;
          // Rejects a handle that no longer refers to an existing window, such as during shutdown.
          if(!User32Dll.Helpers.IsWindow(hwnd))
            return IntPtr.Zero;
          return hwnd;
        }
        catch(Exception ex)
        {
          Logger.LogExceptionSilently(ex);
          return IntPtr.Zero;
        }
      }
    }

    public VsMainWindow([NotNull] RawVsServiceProvider vsServiceProvider)
    {
      if(vsServiceProvider == null)
        throw new ArgumentNullException("vsServiceProvider");
      myVsServiceProvider = vsServiceProvider;
    }
  }
}
