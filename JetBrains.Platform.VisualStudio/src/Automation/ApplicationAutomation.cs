/*
 * Exposes the main window as the UI Automation root element, throwing InvalidOperationException
 * rather than returning null when it cannot be resolved.
 */
using System;
using System.Windows.Automation;
using JetBrains.Application;
using JetBrains.UI.Application;
using JetBrains.Interop.WinApi;

namespace JetBrains.VsIntegration.Automation
{
  [ShellComponent]
  public class ApplicationAutomation
  {
    private readonly IMainWindow myMainWindow;

    public ApplicationAutomation(IMainWindow mainWindow)
    {
      myMainWindow = mainWindow;
    }

    public AutomationElement ApplicationRootElement
    {
      get
      {
        // Checked in order: a zero handle, a handle that no longer names a live window, then an
        // automation lookup that returns null.
        var window = myMainWindow.Handle;
        if (window == IntPtr.Zero)
          throw new InvalidOperationException("The main window handle is Null.");

        if (!User32Dll.Helpers.IsWindow(window))
          throw new InvalidOperationException("The main window handle does not belong to any live window.");

        var rootElement = AutomationElement.FromHandle(window);
        if (rootElement == null)
          throw new InvalidOperationException("Could not turn the main window handle into an Automation Element.");

        return rootElement;
      }
    }
  }
}
