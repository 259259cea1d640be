/*
 * Exposes the RichTextBox as the text control's window. The constructor seeds the focus flag from
 * the box and then keeps it in step through GotFocus and LostFocus. Focus requests go to the box.
 * The viewport anchor tracks the box's window through the IWin32Window handle and the message hook
 * manager.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using JetBrains.Application;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.TextControl.BaseImpl;
using JetBrains.UI;
using JetBrains.UI.Application;
using JetBrains.UI.WindowManagement;

namespace JetBrains.TextControl.EditBoxTextControl
{
  internal class EditBoxTextControlWindow : TextControlWindowBase, System.Windows.Forms.IWin32Window
  {
    private readonly EditBoxTextControl myEditBoxTextControl;
    private WindowsMessageHookManager myWindowsMessageHookManager;

    public EditBoxTextControlWindow([NotNull] EditBoxTextControl textControl, WindowFrame frame, IShellLocks locks, WindowsMessageHookManager windowsMessageHookManager) : base(textControl, frame, locks)
    {
      if (textControl == null) throw new ArgumentNullException("textControl");
      myEditBoxTextControl = textControl;
      myWindowsMessageHookManager = windowsMessageHookManager;
      InitFocusTracking();
    }

    private void InitFocusTracking()
    {
      myEditBoxTextControl.EditBox.GotFocus += (_, __) => myIsFocusedUnguarded.SetValue(true);
      myEditBoxTextControl.EditBox.LostFocus += (_, __) => myIsFocusedUnguarded.SetValue(false);
      myIsFocusedUnguarded.SetValue(myEditBoxTextControl.EditBox.Focused);
    }

    protected override IAnchoringRect CreateViewportAnchorCore(Lifetime lifetime)
    {
      // A disposed control or one with no window handle gets a fixed empty rectangle instead of a
      // rectangle that follows the window.
      if (myEditBoxTextControl.IsDisposed || myEditBoxTextControl.EditBox.Handle == IntPtr.Zero)
      {
        return new StaticAnchoringRect(lifetime, new Rect());
      }

      return new JetBrains.UI.WindowAnchoringRect(lifetime, this, myWindowsMessageHookManager);
    }

    protected override void FocusCore()
    {
      myEditBoxTextControl.EditBox.Focus();
    }

    #region IWin32Window as WindowHandle

    IntPtr System.Windows.Forms.IWin32Window.Handle { get { return myEditBoxTextControl.EditBox.Handle; } }

    #endregion
  }
}
