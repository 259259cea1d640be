/*
 * A disposable popup window. It offers show and hide calls, visibility and disposal state, a
 * non-null mutex, a context, settable hide and layout modes, and a Closed event.
 */
using System;
using JetBrains.Annotations;
using JetBrains.UI.CommonControls;

namespace JetBrains.UI.PopupWindowManager
{
  public interface IPopupWindow : IDisposable
  {
    IPopupWindowContext Context { get; }

    FormHideMethod HideMethod { get; set; }
    bool IsDisposed { get; }
    PopupWindowLayoutMode LayoutMode { get; set; }

    [NotNull]
    PopupWindowMutex Mutex { get; }

    bool Visible { get; }

    void HideWindow();
    bool ShowWindow();
    event EventHandler Closed;
  }
}
