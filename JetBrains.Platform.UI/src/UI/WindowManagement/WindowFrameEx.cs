/*
 * Extension methods that link window frames to Win32 windows. AttachToHwndStatic stores the window
 * and computes its root ancestor once. AttachToRootParentLive keeps RootParentHwnd current while a
 * sample window inside the frame exists, recomputing it on WM_WINDOWPOSCHANGED and resetting it to
 * zero when tracking ends. CreateChildFrame makes a frame owned by its parent. The child follows
 * the parent's Closed, visibility and root handle, and forwards its switch requests up to the
 * parent.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Application;
using JetBrains.UI.Interop;

namespace JetBrains.UI.WindowManagement
{
  public static class WindowFrameEx
  {
    /// <summary>
    /// Flag value passed to GetAncestor to ask for the root window.
    /// </summary>
    private const uint GA_ROOT = 2;

    public static unsafe WindowFrame AttachToHwndStatic([NotNull] this WindowFrame frame, [NotNull] System.Windows.Forms.IWin32Window hwnd)
    {
      if (frame == null) throw new ArgumentNullException("frame");
      if (hwnd == null) throw new ArgumentNullException("hwnd");

      frame.UiElement.Value = hwnd;

      // Computed once; later reparenting is not tracked here.
      frame.RootParentHwnd.Value = (IntPtr)User32Dll.GetAncestor((void*)hwnd.Handle, GA_ROOT);

      return frame;
    }

    /// <summary>Finds the root parent (using GetAncestor) of a window within the specific frame. Syncs the result into a property.</summary>
    /// <param name="frame">Where to store the result.</param>
    /// <param name="lifetime">Controls the tracking process.</param>
    /// <param name="hwndSampleWithinFrame">A window within the frame; will be used to find the root parent.</param>
    /// <param name="hookman">WM_WINDOWPOSCHANGED is used to track changes of the root parent.</param>
    public static unsafe void AttachToRootParentLive([NotNull] this WindowFrame frame,
      [NotNull] Lifetime lifetime, [NotNull] void* hwndSampleWithinFrame, [NotNull] WindowsMessageHookManager hookman)
    {
      if (frame == null) throw new ArgumentNullException("frame");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (hwndSampleWithinFrame == null) throw new ArgumentNullException("hwndSampleWithinFrame");
      if (hookman == null) throw new ArgumentNullException("hookman");

      // An invalid window leaves RootParentHwnd untouched and tracks nothing.
      if (User32Dll.IsWindow(hwndSampleWithinFrame) == 0)
        return;

      // Tracking stops when either the caller's lifetime or the frame's Disposables ends.
      var newLifetime = Lifetimes.CreateIntersection(lifetime, (Lifetime)frame.Disposables);
      Lifetimes.Define(newLifetime, null, (definition, lifetimeAtomic) =>
        {
          lifetimeAtomic.AddAction(() =>
            {
              // Resets the handle to zero whenever tracking ends, whatever the reason.
              frame.RootParentHwnd.Value = IntPtr.Zero;
            });

          Action FUpdateRoot = () =>
            {
              if (User32Dll.IsWindow(hwndSampleWithinFrame) != 0)
              {
                frame.RootParentHwnd.Value = (IntPtr)User32Dll.GetAncestor(hwndSampleWithinFrame, GA_ROOT);
              }
              else
              {
                // When the sample window is gone, terminating the definition runs the reset above
                // and drops the message subscription.
                definition.Terminate();
              }
            };
          FUpdateRoot(); // Prime the initial root window

          hookman.WindowsMessageHook.Windows.All.Messages[WindowsMessages.WM_WINDOWPOSCHANGED].Advise(lifetimeAtomic, (sender, args) =>
            {
              // Only position changes of an ancestor of the sample window can change its root, so
              // other windows are ignored.
              if (User32Dll.IsChild(args.HWnd, hwndSampleWithinFrame) != 0)
                FUpdateRoot();
            });
        });
    }

    [NotNull]
    public static WindowFrame CreateChildFrame([NotNull] this WindowFrame frame)
    {
      if (frame == null) throw new ArgumentNullException("frame");

      var child = new WindowFrame();
      // The child is disposed together with its parent.
      frame.Disposables.Add(child);
      frame.Closed.FlowInto((Lifetime)child.Disposables, child.Closed);
      frame.IsVisibleOnScreen.FlowInto((Lifetime)child.Disposables, child.IsVisibleOnScreen);
      frame.RootParentHwnd.FlowInto((Lifetime)child.Disposables, child.RootParentHwnd);
      // Flows in the opposite direction, so a child's switch request reaches the parent.
      child.SwitchToFrameRequested.FlowInto((Lifetime)child.Disposables, frame.SwitchToFrameRequested);
      return child;
    }
  }
}
