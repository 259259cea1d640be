/*
 * Shows message boxes through the native Win32 MessageBoxW by registering a handler with
 * MessageBox.MessageBoxHandlers for the given lifetime. When the caller passes no owner window,
 * the main window becomes the owner if its handle still names a live window; otherwise the box has
 * no owner.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Application;
using JetBrains.UI.Utils;
using JetBrains.Util;

namespace JetBrains.UI.Application
{
  class UiApplicationMessageBoxHandler
  {
    [CanBeNull] readonly IMainWindow myMainWindow;

    public UiApplicationMessageBoxHandler(Lifetime lifetime, [Optional] IMainWindow mainwindow)
    {
      myMainWindow = mainwindow;
      MessageBox.MessageBoxHandlers.Add(lifetime, UiApplicationMessageBox);
    }

    unsafe DialogBoxCommandId? UiApplicationMessageBox(IntPtr window, [NotNull] string text,
                                                       [NotNull] string caption, MessageBoxFlags flags)
    {
      void* hwndOwner = (void*)window;
      if (hwndOwner == null)
      {
        if (myMainWindow != null)
        {
          hwndOwner = (void*)(IntPtr)myMainWindow.Handle;
          // IsWindow returns 0 for a handle that no longer names a window, such as a destroyed
          // main window, so a stale handle is dropped and the box is shown unowned.
          if (hwndOwner != null && User32Dll.IsWindow(hwndOwner) == 0)            
            hwndOwner = null;
        }
      }

      var result = User32Dll.MessageBoxW(hwndOwner, text, WindowUtil.PrependCaptionWithProductName(caption, null), (uint)flags);
      // MessageBoxW returns 0 only on failure, and the parameterless Win32Exception takes the last
      // Win32 error.
      if (result == 0)
        throw new Win32Exception();
      return (DialogBoxCommandId)result;
    }
  }
}
