/*
 * Subclasses a Visual Studio text view window so it can draw a current-line highlight over the
 * text and report mouse, keyboard and focus messages as signals. Each non-zero value set on
 * HwndToAttach becomes the subclassed handle for as long as that value lasts. The constructor sets
 * up handle attachment, then highlighting, then focus tracking, all bound to DisposablesUnguarded,
 * and Dispose terminates it. Caret-line and viewport changes recompute CurrentLineRect under a
 * read lock. A change to it invalidates the old and new areas, and each WM_PAINT copies the
 * freshly painted line, recolors it with the scheme's image attributes and draws it back.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Threading;
using JetBrains.TextControl;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Whidbey.TextControl.Windows
{
  internal class VsTextViewWindowWhidbeyEx : NativeWindow, IDisposable
  {
    private readonly VsTextControlWhidbey myTextControl;
    private readonly JetBrains.VsIntegration.TextControl.VsDefaultTextControlSchemeManager myVsDefaultTextControlSchemeManager;
    private readonly JetBrains.VsIntegration.DocumentModel.VsDocumentManagerSynchronization myVsDocumentManagerSynchronization;
    private readonly IShellLocks myLocks;

    /// <summary>
    /// Fired for keyboard-range messages seen in WndProc; those messages still go on to the default
    /// procedure afterwards.
    /// </summary>
    internal readonly ISignal<EventArgs<ITextControl>> Keyboard = new Signal<EventArgs<ITextControl>>("VsTextViewWindowWhidbeyEx.Keyboard");
    /// <summary>
    /// Raised from WndProc with screen coordinates. A handler that sets IsHandled stops the message
    /// from reaching the default window procedure.
    /// </summary>
    internal readonly ISignal<TextControlMouseEventArgs>
      MouseDown = new Signal<TextControlMouseEventArgs>("VsTextViewWindowWhidbeyEx.MouseDown"),
      MouseMove = new Signal<TextControlMouseEventArgs>("VsTextViewWindowWhidbeyEx.MouseMove"),
      MouseUp = new Signal<TextControlMouseEventArgs>("VsTextViewWindowWhidbeyEx.MouseUp");

    /// <summary>
    /// Client-area rectangle of the caret line; an empty rectangle means no highlight is drawn. Its
    /// changes drive the invalidation of the old and new areas.
    /// </summary>
    private readonly IProperty<Rectangle> CurrentLineRect = new Property<Rectangle>("CurrentLineRect");

    /// <summary>
    /// Lifetime that owns every subscription and bracket made by the Init methods; Dispose
    /// terminates it.
    /// </summary>
    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime DisposablesUnguarded =
      LifetimeEx.EnsureEverTerminated_FreeThreaded(
        Lifetimes.Define(EternalLifetime.Instance, "VsTextViewCurrentLineHighlighter"),
        "VsTextViewCurrentLineHighlighter");

    /// <summary>
    /// Pixels of the window under the current line, reused while the line size stays the same. It
    /// is replaced through myCurrentLineBeforeHighlightBitmapDisposable, which is tied to
    /// DisposablesUnguarded.
    /// </summary>
    private Bitmap myCurrentLineBeforeHighlightBitmap;
    private readonly SingleDisposable myCurrentLineBeforeHighlightBitmapDisposable = new SingleDisposable();

    /// <summary>
    /// Window handle to subclass. Each non-zero value is assigned for its own lifetime and released
    /// when the value changes or the lifetime ends.
    /// </summary>
    public readonly Property<IntPtr> HwndToAttach = new Property<IntPtr>("HwndToAttach");

    /// <summary>
    /// True while the attached window has focus. It is set on attach, on WM_SETFOCUS and on
    /// WM_KILLFOCUS, and reset to false on detach.
    /// </summary>
    public readonly IProperty<bool> IsFocusedUnguarded = new Property<bool>("VsTextViewCurrentLineHighlighter::IsFocused.Unguarded");

    /// <summary>
    /// Only textcontrol is checked for null; the other services are used later by the highlighting
    /// subscriptions and by painting.
    /// </summary>
    public VsTextViewWindowWhidbeyEx([NotNull] VsTextControlWhidbey textcontrol, JetBrains.VsIntegration.TextControl.VsDefaultTextControlSchemeManager vsDefaultTextControlSchemeManager, JetBrains.VsIntegration.DocumentModel.VsDocumentManagerSynchronization vsDocumentManagerSynchronization, IShellLocks locks)
    {
      if (textcontrol == null)
        throw new ArgumentNullException("textcontrol");

      myTextControl = textcontrol;
      this.myVsDefaultTextControlSchemeManager = vsDefaultTextControlSchemeManager;
      this.myVsDocumentManagerSynchronization = vsDocumentManagerSynchronization;
      this.myLocks = locks;

      Init_AttachHwnd();

      Init_CurrentLineHighlighting();

      Init_FocusBorderValues();
    }

    public new void AssignHandle(IntPtr handle)
    {
      base.AssignHandle(handle);
    }

    public new void DestroyHandle()
    {
      base.DestroyHandle();
    }

    /// <summary>
    /// Copies the already painted pixels of the line from the window into the cached bitmap with
    /// BitBlt, then draws that bitmap back over the same rectangle through the scheme's
    /// current-line ImageAttributes. The highlight is therefore a recoloring of the existing text
    /// rather than a fill over it. The bitmap is rebuilt only when the size changes, and both sides
    /// are clamped to at least 1. For example, a 300x0 rectangle gets a 300x1 bitmap, which no
    /// longer matches and is rebuilt on the next call.
    /// </summary>
    private void DrawCurrentLine(Rectangle lineRectangle)
    {
      if (myCurrentLineBeforeHighlightBitmap == null ||
          myCurrentLineBeforeHighlightBitmap.Size != lineRectangle.Size)
      {
        int bitmapWidth = Math.Max(1, lineRectangle.Width);
        int bitmapHeight = Math.Max(1, lineRectangle.Height);

        myCurrentLineBeforeHighlightBitmapDisposable.Put(
          () => (myCurrentLineBeforeHighlightBitmap = new Bitmap(bitmapWidth, bitmapHeight, PixelFormat.Format32bppPArgb)));
      }

      // This window DC is released below with ReleaseDC, only after the bitmap's own HDC has been
      // returned.
      var hdcWindow = Win32Declarations.GetDC(Handle);

      using (var graphics = Graphics.FromImage(myCurrentLineBeforeHighlightBitmap))
      {
        var hdc = graphics.GetHdc();
        // A failing BitBlt is logged rather than thrown, so ReleaseHdc and ReleaseDC still run.
        Logger.Catch(() => Win32Declarations.BitBlt(hdc,
                                          0,
                                          0,
                                          lineRectangle.Width,
                                          lineRectangle.Height,
                                          hdcWindow,
                                          lineRectangle.Left,
                                          lineRectangle.Top,
                                          0xcc0020 /* SRCCOPY */));
        graphics.ReleaseHdc(hdc);
      }

      Win32Declarations.ReleaseDC(Handle, hdcWindow);

      ImageAttributes imageAttributes = myVsDefaultTextControlSchemeManager.GetCurrentLineAttributes();

      using (Graphics graphics = Graphics.FromHwnd(Handle))
      {
        graphics.DrawImage(
          myCurrentLineBeforeHighlightBitmap, lineRectangle,
          0, 0, lineRectangle.Width, lineRectangle.Height,
          GraphicsUnit.Pixel, imageAttributes);
      }
    }

    /// <summary>
    /// Converts the client-relative point packed in LParam to screen coordinates, fires the signal,
    /// and reports whether a handler marked the event handled.
    /// </summary>
    private bool FireMouseMessage(ref Message m, ISignal<TextControlMouseEventArgs> evt)
    {
      var eventArgs = new TextControlMouseEventArgs(myTextControl,
                                                    User32Dll.Helpers.
                                                      ClientToScreen(this.Handle, (Point)(POINT)m.LParam));
      evt.Fire(eventArgs);
      return eventArgs.IsHandled;
    }


    /// <summary>
    /// HwndToAttach is added to the lifetime so it is torn down with it. Each non-zero value is
    /// assigned as the handle and released by ReleaseHandle when that value's lifetime ends.
    /// </summary>
    private void Init_AttachHwnd()
    {
      DisposablesUnguarded.Add(HwndToAttach);

      HwndToAttach.ForEachValue_NotNull(DisposablesUnguarded, (lifetimeHwnd, hwnd) =>
        {
          lifetimeHwnd.AddBracket(() => AssignHandle(hwnd), ReleaseHandle);
        });

      // Repaint when attached to a new window
      HwndToAttach.Change.Advise(DisposablesUnguarded, args =>
        {
          // The new and the previous window are both repainted without erasing, so the highlight
          // appears on one and goes away on the other; IntPtr.Zero means no window.
          if (args.GetNewOrNull<IntPtr>() != IntPtr.Zero)
            User32Dll.Helpers.InvalidateRect(args.New, null, false);
          if (args.GetOldOrNull<IntPtr>() != IntPtr.Zero)
            User32Dll.Helpers.InvalidateRect(args.Old, null, false);
        });
    }

    private void Init_CurrentLineHighlighting()
    {
      DisposablesUnguarded.Add(myCurrentLineBeforeHighlightBitmapDisposable, CurrentLineRect);

      // Invalidates with erase and skips empty-area rectangles, so a theme change while no line is
      // highlighted causes no repaint.
      Action<IntPtr, Rectangle> FInvalidate = (hwnd, rect) =>
        {
          if (!Rects.IsEmptyArea(rect))
            User32Dll.Helpers.InvalidateRect(hwnd, rect, true);
        };

      // Repaint when theme changes
      myVsDefaultTextControlSchemeManager.ColorsChanged.Advise(DisposablesUnguarded, () =>
        {
          FInvalidate(Handle, CurrentLineRect.Value);
        });

      // Repaint the area of the previous line
      HwndToAttach.ForEachValue_NotNull(DisposablesUnguarded, (lhwnd, hwnd) =>
        CurrentLineRect.Change.Advise_HasOld(lhwnd, args =>
          {
            // Invalidating the old rectangle lets normal painting cover the previous highlight.
            User32Dll.Helpers.InvalidateRect(hwnd, args.Old, true);
          }));

      // Repaint the area of the new line
      HwndToAttach.ForEachValue_NotNull(DisposablesUnguarded, (lhwnd, hwnd) =>
        CurrentLineRect.Change.Advise_HasNew(lhwnd, args =>
          {
            User32Dll.Helpers.InvalidateRect(hwnd, args.New, true);
          }));


      // Recomputes CurrentLineRect from the caret position through UnguardedCallbacks under the
      // "SyncToVsGuarded" key, taking a read lock as the existing comment requires.
      Action FRecalcRect = () =>
        {
          // Caret and viewport notifications can still arrive after Dispose or after the text
          // control's lifetime ends; both cases exit before touching the window.
          if (DisposablesUnguarded.IsTerminated)
            return;
          if (myTextControl.Lifetime.IsTerminated)
            return;

          // need ReadLock because of concurrent modification of #DocumentModel
          // by incoming queries (it caches clusters so it might increase the model size internally)
          myVsDocumentManagerSynchronization.UnguardedCallbacks.ExecuteOrQueueOrMerge(
            DisposablesUnguarded,
            "SyncToVsGuarded",
            () => myLocks.ExecuteWithReadLock(() =>
              {
                // With no window or a dead view the rectangle is cleared, which in turn
                // invalidates the old area through the Change subscriptions.
                if (myTextControl.IsVsDead || Handle == IntPtr.Zero)
                {
                  CurrentLineRect.Value = Rectangle.Empty;
                  return;
                }

                if (!myTextControl.Scheme.Value.HighlightCurrentLine)
                {
                  CurrentLineRect.Value = Rectangle.Empty;
                  return;
                }

                // The line spans the full client width but only the caret's vertical extent. For a
                // client area of 0,0-800,600 and a caret at client top 120, bottom 136, the result
                // is 0,120-800,136. A caret partly outside is clipped by Intersect, and one wholly
                // outside yields an empty rectangle, so nothing is drawn.
                Rectangle rectCursor = myTextControl.Caret.Position.Value.ToScreen();
                Rectangle rectCursorInClient = User32Dll.Helpers.
                  ScreenToClient(Handle, rectCursor);

                Rectangle rectClient = User32Dll.Helpers.GetClientRect(Handle);
                Rectangle rectLine = Rectangle.FromLTRB(
                  rectClient.Left,
                  rectCursorInClient.Top,
                  rectClient.Right,
                  rectCursorInClient.Bottom);
                rectLine.Intersect(rectClient);
                CurrentLineRect.Value = rectLine;
              }));
        };

      // Any caret-line change or viewport move triggers a recomputation.
      myTextControl.VsTextViewEvents.ChangeCaretLine.Advise(DisposablesUnguarded, tuple => FRecalcRect());
      myTextControl.Scrolling.ViewportRect.Change.Advise(DisposablesUnguarded, FRecalcRect);

      // Repaint the area around the line when scrolling
      CurrentLineRect.ForEachValue(DisposablesUnguarded,
                                   rect => !Rects.IsEmptyArea(rect),
                                   (lifeRectLine, rectLine) =>
                                     {
                                       myTextControl.VsTextViewEvents.ChangeScrollInfo.Advise(
                                         lifeRectLine,
                                         data =>
                                           {
                                             if (Handle == IntPtr.Zero)
                                               return;

                                             var rect = rectLine;
                                             
                                             Rects.Attach(ref rect, DockStyle.Top, rectLine.Height * 2);
                                             Rects.Attach(ref rect, DockStyle.Bottom, rectLine.Height * 2);

                                             User32Dll.Helpers.InvalidateRect(Handle, rect, true);
                                           });
                                     });
    }

    /// <summary>
    /// On attach, the flag starts from whether the window holds focus right now, because no
    /// WM_SETFOCUS may follow. On detach it is cleared.
    /// </summary>
    private unsafe void Init_FocusBorderValues()
    {
      HwndToAttach.ForEachValue_NotNull(DisposablesUnguarded, (lifeHwnd, hwnd) => {
        lifeHwnd.AddBracket(
          () => { IsFocusedUnguarded.Value = (IntPtr)User32Dll.GetFocus() == hwnd; },
          () => { IsFocusedUnguarded.Value = false; });
      });
    }

    private new void ReleaseHandle()
    {
      base.ReleaseHandle();
    }

    /// <summary>
    /// Paints the highlight after the base WM_PAINT. If the window has focus, the caret is hidden
    /// during the copy and redraw so its pixels are not captured into the bitmap, then shown again.
    /// Drawing errors are logged, so ShowCaret still runs.
    /// </summary>
    private unsafe void WndProc_WmPaint_CurrentLine()
    {
      if (myTextControl.IsVsDead)
        return;

      // Nothing is drawn when highlighting is off or the caret line is out of view.
      if (Rects.IsEmptyArea(CurrentLineRect.Value))
        return;

      bool hideToShow = false;
      if ((IntPtr)User32Dll.GetFocus() == Handle)
      {
        hideToShow = true;
        Win32Declarations.HideCaret(Handle);
      }

      Logger.Catch(() => DrawCurrentLine(CurrentLineRect.Value));

      if (hideToShow)
        Win32Declarations.ShowCaret(Handle);
    }

    /// <summary>
    /// Exceptions from the handlers and from the default procedure are logged and swallowed, so
    /// they do not propagate out of WndProc.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
      try
      {
        switch (((WindowsMessages)m.Msg))
        {
        case WindowsMessages.WM_PAINT:
          // process #paint first to keep current line under text originals
          base.WndProc(ref m);
          WndProc_WmPaint_CurrentLine();
          break;
        case WindowsMessages.WM_SETFOCUS:
          // The flag changes before the default handling, so subscribers see the new focus state
          // first.
          IsFocusedUnguarded.Value = true;
          base.WndProc(ref m);
          break;                
        case WindowsMessages.WM_KILLFOCUS:
          IsFocusedUnguarded.Value = false;
          base.WndProc(ref m);
          break;
        case WindowsMessages.WM_MOUSEMOVE:
          if (!FireMouseMessage(ref m, MouseMove))
            base.WndProc(ref m);
          break;
        case WindowsMessages.WM_LBUTTONDOWN:
        case WindowsMessages.WM_RBUTTONDOWN:
          if (!FireMouseMessage(ref m, MouseDown))
            base.WndProc(ref m);
          break;
        case WindowsMessages.WM_LBUTTONUP:
        case WindowsMessages.WM_RBUTTONUP:
          if (!FireMouseMessage(ref m, MouseUp))
            base.WndProc(ref m);
          break;
        default:
          // Messages from 0x100 through 0x109 notify Keyboard listeners but are always passed on,
          // unlike the mouse messages above.
          if ((uint) m.Msg >= 0x100 && (uint) m.Msg <= 0x109)
            Keyboard.Fire(new EventArgs<ITextControl>(myTextControl));
          base.WndProc(ref m);
          break;
        }
      }
      catch (Exception exc)
      {
        Logger.LogException(exc);
      }
    }

    /// <summary>
    /// Terminating the lifetime removes all subscriptions, ends the handle bracket, which calls
    /// ReleaseHandle, and disposes the bitmap holder.
    /// </summary>
    void IDisposable.Dispose()
    {
      DisposablesUnguarded.Terminate();
    }
  }
}
