using System;
using JetBrains.Application.Components;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.Tooltips;
using Xunit;

namespace UI.Tests
{
  /// <summary>
  /// The tests' tooltip finder: while a test arms it, it finds a tooltip element under any cursor point and keeps the
  /// lifetime of the session it was asked for. It is asked before the platform's finders (the WPF one needs a WPF
  /// window, which Mono does not have).
  /// </summary>
  [ExportFindTooltipElementsAtCursorAttruibute(Priority = 2)]
  public class TestTooltipFinder : IFindTooltipElementsAtCursor
  {
    public static bool Armed;
    public static Lifetime LastSession;

    public unsafe ITooltipElement TryFindElementUnderCursor(Lifetime lifetime, MOUSEHOOKSTRUCT* pMouseHook)
    {
      if (!Armed)
        return null;
      LastSession = lifetime;
      return new Element(new System.Drawing.Point(pMouseHook->pt.x, pMouseHook->pt.y));
    }

    private class Element : ITooltipElement, ITooltipInfo
    {
      public Element(System.Drawing.Point ptScreen)
      {
        OriginalPointScreen = ptScreen;
      }

      public System.Windows.Point OriginalPointClient { get { return new System.Windows.Point(); } }
      public System.Drawing.Point OriginalPointScreen { get; private set; }
      public ITooltipInfo TooltipInfo { get { return this; } }
      public void AddExceptionData(Exception ex) { }
      public bool IsValid() { return true; }
      public System.Windows.Point ScreenToClient(System.Drawing.Point ptScreen) { return new System.Windows.Point(); }

      public IPopupLayouter Layouter { get { return null; } }
      public IWindowlessControl Painter { get { return null; } }
      public IPopupWindowContext PopupWindowContext { get { return null; } }
      public bool HitTestToolArea(System.Windows.Point pt) { return true; }
    }
  }

  public class TooltipManagerTests
  {
    /// <summary>
    /// Sends a hook message to the hooks of the type this thread has, as Windows does, through a hook set ahead of them.
    /// </summary>
    private static void SendToHooks(HookType type, IntPtr wParam, IntPtr lParam)
    {
      Win32Declarations.HookProc proc = (code, w, l) => 0;
      IntPtr hook = Win32Declarations.SetWindowsHookEx(type, proc, IntPtr.Zero, (int) Kernel32Dll.GetCurrentThreadId());
      try
      {
        Win32Declarations.CallNextHookEx(hook, 0, wParam, lParam);
      }
      finally
      {
        Win32Declarations.UnhookWindowsHookEx(hook);
        GC.KeepAlive(proc);
      }
    }

    /// <summary>Esc pressed while the cursor rests on an element, before the hover delay has passed, cancels its tooltip.</summary>
    [Fact]
    public unsafe void EscBeforeTheHoverDelayCancelsTheTooltip()
    {
      TestProduct.InProduct(shell =>
      {
        shell.GetComponent<ITooltipManager>();
        var mouse = new MOUSEHOOKSTRUCT { pt = new POINT(40, 30) };
        TestTooltipFinder.Armed = true;
        try
        {
          SendToHooks(HookType.WH_MOUSE, new IntPtr((int) WindowsMessages.WM_MOUSEMOVE), new IntPtr(&mouse));
          Lifetime session = TestTooltipFinder.LastSession;
          Assert.NotNull(session);
          Assert.False(session.IsTerminated);

          SendToHooks(HookType.WH_KEYBOARD, new IntPtr((int) VirtualKey.VK_ESCAPE), IntPtr.Zero);
          Assert.True(session.IsTerminated);
        }
        finally
        {
          TestTooltipFinder.Armed = false;
          TestTooltipFinder.LastSession = null;
        }
      });
    }
  }
}
