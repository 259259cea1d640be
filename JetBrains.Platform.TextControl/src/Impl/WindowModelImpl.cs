/*
 * Connects a standalone text control's canvas to the window model. Focus events on the canvas keep
 * the base class's focus flag current. Focus requests go to the canvas, or to a flag-only path
 * when any product configuration value starts with "Test". Viewport anchoring follows the canvas
 * unless the canvas has been disposed.
 */
using System;
using System.Windows;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.TextControl.BaseImpl;
using JetBrains.UI;
using JetBrains.UI.Application;
using JetBrains.UI.WindowManagement;
using System.Linq;
using JetBrains.Util;
using static JetBrains.Application.Env.RunsProducts;

namespace JetBrains.TextControl.Impl
{
  internal sealed class WindowModelImpl : TextControlWindowBase, System.Windows.Forms.IWin32Window
  {
    private readonly TextControlImpl myStandaloneTextControl;

    public WindowModelImpl(TextControlImpl textControl, WindowFrame frame, IShellLocks locks)
      : base(textControl, frame, locks)
    {
      myStandaloneTextControl = textControl;
      InitFocusTracking();
    }

    /// <summary>
    /// Marks this window focused by setting flags only, without giving the canvas input focus:
    /// every managed text control's window is cleared first and then this one is set, so among them
    /// only this one reads as focused. Returns early if it is already focused.
    /// </summary>
    private void FocusTest()
    {
      if (((ITextControlWindow) this).IsFocused.Value)
        return;

      ShellComponentsEx.TextControlManager(PlatformObsoleteStatics.Instance.Components).TextControls.ForEach(tc =>
        {
          ((WindowModelImpl) tc.Window).myIsFocusedUnguarded.SetValue(false, myReadonly);
        });

      myIsFocusedUnguarded.SetValue(true, myReadonly);
    }

    private void InitFocusTracking()
    {
      myStandaloneTextControl.CanvasControl.GotFocus += (_, _1) => myIsFocusedUnguarded.Value = true;
      myStandaloneTextControl.CanvasControl.LostFocus += (_, _1) => myIsFocusedUnguarded.Value = false;
    }

    protected override IAnchoringRect CreateViewportAnchorCore(Lifetime lifetime)
    {
      // A disposed canvas gets a fixed, zero-size anchor rectangle instead of one tied to the
      // window.
      if (myStandaloneTextControl.CanvasControl.IsDisposed)
      {
        return new StaticAnchoringRect(lifetime, new Rect());
      }

      // For more details see WindowAnchoringRect
      return new WindowAnchoringRect(lifetime, myStandaloneTextControl.CanvasControl, PlatformObsoleteStatics.Instance.GetComponent<WindowsMessageHookManager>());
    }

    protected override void FocusCore()
    {
      // The prefix check ignores case, so "test" or "TEST" also selects the flag-only path.
      if (PlatformObsoleteStatics.Instance.GetComponent<ProductConfigurations>().Configurations.Any(config => config.Value.StartsWith("Test", StringComparison.OrdinalIgnoreCase)))
        FocusTest();
      else
        myStandaloneTextControl.CanvasControl.Focus();
    }

    /// <summary>
    /// The handle comes from the content control, not from the canvas that receives focus.
    /// </summary>
    public IntPtr Handle
    {
      get { return myStandaloneTextControl.ContentControl.Handle; }
    }
  }
}
