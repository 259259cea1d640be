/*
 * Lets a WPF Window turn its maximize box, minimize box and title-bar help button on or off
 * through attached properties, and reports clicks on that help button as a routed event. Changing
 * any of the three properties runs OnControlBoxChanged. If the window already has a handle, it
 * rewrites the native style words at once; otherwise it waits for SourceInitialized. Only that
 * deferred path installs the message hook. The static HookedWindows map links each hooked handle
 * back to its Window, so HelpHook can raise HelpRequestedEvent on it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using JetBrains.Interop.WinApi;

namespace JetBrains.UI.Extensions
{
  public static class WindowStyles
  {
    /// <summary>
    /// Offsets that pick the style and the extended style word for GetWindowLongPtrW and
    /// SetWindowLongPtrW.
    /// </summary>
    private const GetWindowLongOffsets GWL_STYLE = GetWindowLongOffsets.GWL_STYLE;
    private const GetWindowLongOffsets GWL_EXSTYLE = GetWindowLongOffsets.GWL_EXSTYLE;
    private const int WS_MAXIMIZEBOX = 0x10000;
    private const int WS_MINIMIZEBOX = 0x20000;
    private const int WS_EX_CONTEXTHELP = 0x400;
    private const int WM_SYSCOMMAND = 0x0112;
    private const int SC_CONTEXTHELP = 0xF180;

    /// <summary>
    /// The help button defaults to false and both boxes to true. The callback runs only when a
    /// value actually changes, so a window that never sets these keeps its native styles untouched.
    /// </summary>
    public static readonly DependencyProperty HasHelpButtonProperty =
      DependencyProperty.RegisterAttached("HasHelpButton", typeof(bool), typeof(WindowStyles),
                                          new UIPropertyMetadata(false, OnControlBoxChanged));

    public static readonly DependencyProperty CanMaximizeProperty =
      DependencyProperty.RegisterAttached("CanMaximize", typeof(bool), typeof(WindowStyles),
                                          new UIPropertyMetadata(true, OnControlBoxChanged));

    public static readonly DependencyProperty CanMinimizeProperty =
      DependencyProperty.RegisterAttached("CanMinimize", typeof(bool), typeof(WindowStyles),
                                          new UIPropertyMetadata(true, OnControlBoxChanged));

    /// <summary>
    /// Raised by HelpHook on the window and bubbles upward from it.
    /// </summary>
    public static readonly RoutedEvent HelpRequestedEvent = EventManager.RegisterRoutedEvent(
      "HelpRequestedEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WindowStyles));

    /// <summary>
    /// Keyed by native window handle. HookHelp fills it, and an entry is removed when that handle's
    /// HwndSource is disposed.
    /// </summary>
    private static readonly Dictionary<IntPtr, Window> HookedWindows =
      new Dictionary<IntPtr, Window>();

    [AttachedPropertyBrowsableForType(typeof(Window))]
    public static bool GetHasHelpButton(Window element)
    {
      return (bool)element.GetValue(HasHelpButtonProperty);
    }

    [AttachedPropertyBrowsableForType(typeof(Window))]
    public static void SetHasHelpButton(Window element, bool value)
    {
      element.SetValue(HasHelpButtonProperty, value);
    }

    [AttachedPropertyBrowsableForType(typeof(Window))]
    public static bool GetCanMaximize(Window element)
    {
      return (bool)element.GetValue(CanMaximizeProperty);
    }

    [AttachedPropertyBrowsableForType(typeof(Window))]
    public static void SetCanMaximize(Window element, bool value)
    {
      element.SetValue(CanMaximizeProperty, value);
    }

    [AttachedPropertyBrowsableForType(typeof(Window))]
    public static bool GetCanMinimize(Window element)
    {
      return (bool)element.GetValue(CanMinimizeProperty);
    }

    [AttachedPropertyBrowsableForType(typeof(Window))]
    public static void SetCanMinimize(Window element, bool value)
    {
      element.SetValue(CanMinimizeProperty, value);
    }

    private static void OnControlBoxChanged(
      DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      Window window = d as Window;
      if (window == null)
        return;

      var hWnd = new WindowInteropHelper(window).Handle;

      // Before the window has an HWND, Handle is zero. The style update is then deferred to
      // SourceInitialized, which also installs the help hook.
      if (hWnd == IntPtr.Zero)
        window.SourceInitialized += OnWindowSourceInitialized;
      else
      {
        UpdateStyle(window, hWnd);
        UpdateExtendedStyle(window, hWnd);
      }
    }

    public static void AddHelpRequestedHandler(DependencyObject window, RoutedEventHandler handler)
    {
      ((UIElement)window).AddHandler(HelpRequestedEvent, handler);
    }

    public static void RemoveHelpRequestedHandler(DependencyObject window, RoutedEventHandler handler)
    {
      ((UIElement)window).RemoveHandler(HelpRequestedEvent, handler);
    }

    private static void OnWindowSourceInitialized(object sender, EventArgs e)
    {
      var window = (Window)sender;
      var hWnd = new WindowInteropHelper(window).Handle;

      UpdateStyle(window, hWnd);
      UpdateExtendedStyle(window, hWnd);
      HookHelp(window, hWnd);
      // Unregister event handler since it's not necessary any more
      window.SourceInitialized -= OnWindowSourceInitialized;
    }

    private static void UpdateStyle(Window window, IntPtr hWnd)
    {
      unsafe
      {
        // Read-modify-write: only the maximize and minimize bits change, and every other bit is
        // written back as read. Both bits are recomputed from the current property values, so
        // changing either property reapplies both.
        long style = (long)User32Dll.GetWindowLongPtrW((void*)hWnd, GWL_STYLE);

        if (GetCanMaximize(window))
          style |= WS_MAXIMIZEBOX;
        else
          style &= ~WS_MAXIMIZEBOX;

        if (GetCanMinimize(window))
          style |= WS_MINIMIZEBOX;
        else
          style &= ~WS_MINIMIZEBOX;

        User32Dll.SetWindowLongPtrW((void*)hWnd, GWL_STYLE, (IntPtr)style);
      }
    }

    private static void UpdateExtendedStyle(Window window, IntPtr hWnd)
    {
      unsafe
      {
        // Same read-modify-write as UpdateStyle, touching only WS_EX_CONTEXTHELP in the extended
        // style word.
        long style = (long)User32Dll.GetWindowLongPtrW((void*)hWnd, GWL_EXSTYLE);

        if (GetHasHelpButton(window))
          style |= WS_EX_CONTEXTHELP;
        else
          style &= ~WS_EX_CONTEXTHELP;

        User32Dll.SetWindowLongPtrW((void*)hWnd, GWL_EXSTYLE, (IntPtr)style);
      }
    }

    private static void HookHelp(Window window, IntPtr hWnd)
    {
      var source = (HwndSource)PresentationSource.FromVisual(window);

      if (source == null)
        return;

      // A handle already in the map is not hooked twice. This keeps a repeated SourceInitialized
      // call from adding a second hook or throwing on the duplicate key in Add.
      if (HookedWindows.ContainsKey(hWnd))
        return;

      source.AddHook(HelpHook);
      HookedWindows.Add(hWnd, window);

      // The entry is dropped when the source is disposed, so the static map stops referencing that
      // Window.
      source.Disposed +=
        (s, e) =>
          {
            HookedWindows.Remove(source.Handle);
          };
    }

    // The four low-order bits of wParam are used internally by the system, so they are masked out before comparing.
    private static IntPtr HelpHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
      Window window;

      // Acts only on a system command whose masked value is SC_CONTEXTHELP, sent to a handle in
      // HookedWindows. Every other message passes through with handled left false.
      if (msg == WM_SYSCOMMAND && ((int)wParam & 0xfff0) == SC_CONTEXTHELP && HookedWindows.TryGetValue(hwnd, out window))
      {
        window.RaiseEvent(new RoutedEventArgs(HelpRequestedEvent));
        // Marking the message handled keeps it from reaching default window processing, so the
        // help click is served only through the routed event.
        handled = true;
      }

      return IntPtr.Zero;
    }
  }
}
