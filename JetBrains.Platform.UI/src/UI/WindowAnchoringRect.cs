/*
 * Keeps an anchoring rectangle equal to a Win32 window's screen rectangle. The constructor checks
 * the handle and clears it when the lifetime ends. When a hook manager is given, it also
 * subscribes to WM_MOVE from every window and to WM_SIZE from this window, then reads the first
 * rectangle. Without a hook manager, the rectangle changes only on Update. AnchorToMainWindowSafe
 * uses the primary screen's working area instead when there is no valid main window.
 */
using System;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Application;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Interop;
using JetBrains.UI.WindowManagement;

namespace JetBrains.UI
{
  /// <summary>Keeps its rectangle equal to the rectangle of a Win32 window.</summary>
  public class WindowAnchoringRect : AnchoringRect
  {
    unsafe private void* myWindow;

    unsafe public WindowAnchoringRect([NotNull]Lifetime lifetime, void* window, [CanBeNull] WindowsMessageHookManager windowsMessageHookManager)
      : base(lifetime)
    {
      myWindow = window;
      if (User32Dll.IsWindow(myWindow) == 0)
        throw new ArgumentException(@"The window is not a valid Win32 window.", "window");
      // Once the lifetime ends, the null handle turns every later handler and Update into a no-op.
      myLifetime.AddAction(() => myWindow = null);

      if (windowsMessageHookManager != null)
      {
        // Listens to moves of all windows, because moving an ancestor also moves this window on
        // screen.
        windowsMessageHookManager.WindowsMessageHook.Windows.All.Messages[WindowsMessages.WM_MOVE].Advise(myLifetime, OnAnyWindowMoved);
        windowsMessageHookManager.WindowsMessageHook.Windows[(IntPtr)window].Messages[WindowsMessages.WM_SIZE].Advise(myLifetime, OnWindowResized);
      }
      UpdateAnchor();
    }

    unsafe public WindowAnchoringRect([NotNull]Lifetime lifetime, System.Windows.Forms.IWin32Window window, [CanBeNull] WindowsMessageHookManager windowsMessageHookManager)
      : this(lifetime, (void*)window.Handle, windowsMessageHookManager)
    { }

    unsafe public void* WindowHandle
    {
      get
      {
        return myWindow;
      }
    }

    [NotNull]
    unsafe public static AnchoringRect AnchorToMainWindowSafe(
      [NotNull] Lifetime lifetime, [CanBeNull] IMainWindow mainwin, [CanBeNull] WindowsMessageHookManager windowsMessageHookManager)
    {
      // A missing main window gives a null handle, which takes the fallback below.
      var hwnd = mainwin == null ? (void*) 0 : (void*)mainwin.Handle;
      if (hwnd == null || User32Dll.IsWindow(hwnd) == 0)
        return new StaticAnchoringRect(lifetime, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.ToAvalonRect96());
      return new WindowAnchoringRect(lifetime, hwnd, windowsMessageHookManager);
    }

    public void Update()
    {
      UpdateAnchor();
    }

    unsafe private void OnAnyWindowMoved(object sender, WindowsMessageEventArgs args)
    {
      if (myWindow == null)
        return;
      var hwnd = args.HWnd;
      // Updates when the moved window is this window itself, or is a window that this window is a
      // child of.
      if (hwnd == (void*)myWindow ||
        User32Dll.IsChild(hwnd, myWindow) != 0)
        UpdateAnchor();
    }

    unsafe private void UpdateAnchor()
    {
      // If the window was destroyed, the last rectangle is kept.
      if (myWindow == null || User32Dll.IsWindow(myWindow) == 0)
        return;
      RECT rect;
      User32Dll.GetWindowRect(myWindow, &rect);
      Rectangle.Value = (Rect)rect;
    }

    private void OnWindowResized(object sender, WindowsMessageEventArgs e)
    {
      UpdateAnchor();
    }
  }
}
