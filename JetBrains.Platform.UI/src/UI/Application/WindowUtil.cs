namespace JetBrains.UI.Application
{
  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using System.Linq;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.Windows.Forms;
  using SysWindow=System.Windows.Window;

  using JetBrains.Annotations;
  using JetBrains.DataFlow;
  using JetBrains.Threading;
  using JetBrains.UI.CommonControls.Utils;
  using JetBrains.UI.CrossFramework;
  using JetBrains.UI.Interop;
  using JetBrains.Application;
  using JetBrains.Application.DataContext;
  using JetBrains.Extension;
  using JetBrains.Interop.WinApi;
  using JetBrains.Util;
  using JetBrains.Util.dataStructures;


  /// <summary>
  ///   Window-related utility methods.
  /// </summary>
  public static class WindowUtil
  {
    //--------------------------------------------------------------------------------

    public static void LoadChildDialogPosition(Rectangle bounds, Form form, IMainWindow mainwin)
    {
      // A collapsed rectangle means no position was saved, so the dialog is simply centered on its
      // parent.
      if (Rects.IsCollapsed(bounds))
      {
        form.StartPosition = FormStartPosition.CenterParent;
        return;
      }

      // Manual is required, otherwise WinForms ignores the Bounds assigned below.
      form.StartPosition = FormStartPosition.Manual;

      // use relative position to calculate form location, so it will be opened at the same screen as mainwin
      bounds = new Rectangle(Rects.GetCenter(mainwin.GetBounds()) + (Size)bounds.Location, bounds.Size);

      // The stored offset can land off-screen if the main window moved to another monitor, so the
      // result is clamped to a visible screen.
      form.Bounds = ControlUtil.FitToScreen(bounds);
    }

    /// <summary>
    /// Disables all enabled top-level windows in the current thread and the parent of
    /// <paramref name="hwndModalWindow"/>, except for <paramref name="hwndModalWindow"/> itself.
    /// Restores the state back when given lifetime terminates.
    /// </summary>
    /// <param name="lifetime"></param>
    /// <param name="hwndModalWindow"></param>
    public static unsafe void PushDisableWindowsButOne([NotNull] Lifetime lifetime, IntPtr hwndModalWindow)
    {
      if (lifetime == null) throw new ArgumentNullException(nameof(lifetime));
      var currentThreadId = Kernel32Dll.GetCurrentThreadId();

      IEnumerable<IntPtr> hwndsWeDisable =
        User32Dll.Helpers.GetThreadTopLevelWindowHandles(currentThreadId);
      
      if (hwndModalWindow != IntPtr.Zero)
      {
        var hwndParent = User32Dll.GetParent((void*)hwndModalWindow);
        if (new IntPtr(hwndParent) != IntPtr.Zero)
        {
          // The parent may belong to another thread, so it is added explicitly; thread enumeration
          // alone would miss it.
          hwndsWeDisable = hwndsWeDisable.Concat((IntPtr)hwndParent);
        }
      }

      // The modal window itself must stay enabled or the user could not interact with it.
      hwndsWeDisable = hwndsWeDisable.Except(hwndModalWindow);
      // Windows that are already disabled are skipped, so restoring never enables a window that
      // was disabled before this call.
      hwndsWeDisable = hwndsWeDisable.Where(User32Dll.Helpers.IsWindow)
        .Where(User32Dll.Helpers.IsWindowEnabled);
      // Materialized now so the set is fixed at push time; re-enumerating in the bracket would see
      // different windows.
      hwndsWeDisable = hwndsWeDisable.ToList();

      if (UI.Application.Progress.TrackFocus.OptionTrace)
      {
        var sb = new StringBuilder();
        sb.Append("[Focus] ");
        sb.AppendFormat(", Focused: {0}", StringUtil.ToHexString(User32Dll.GetFocus()));
        sb.AppendFormat(", Active: {0}", StringUtil.ToHexString(User32Dll.GetActiveWindow()));

        sb.AppendFormat(", ToDisable({0}):", hwndsWeDisable.Count());
        sb.Append(" {");

        // Sorted by handle value so the trace is stable; the first element has no leading comma.
        hwndsWeDisable.OrderBy(x => (long)x).Take(1).ForEach(hwndDis => sb.Append(StringUtil.ToHexString(hwndDis)));
        hwndsWeDisable.OrderBy(x => (long)x).Skip(1).ForEach(hwndDis => sb.AppendFormat(", {0}", StringUtil.ToHexString(hwndDis)));

        sb.Append("}");
        Logger.LogMessage(sb.ToString());
      }

      // actually disable and re-enable
      lifetime.AddBracket(() => hwndsWeDisable.ForEach(User32Dll.Helpers.DisableWindow),
        () => hwndsWeDisable.Where(User32Dll.Helpers.IsWindow).ForEach(User32Dll.Helpers.EnableWindow));
    }


    /// <summary>
    /// Pushes the currently active window and then restores it, from memory, when
    /// the lifetime terminates.
    /// </summary>
    public static unsafe void PushFocusedWindowState([NotNull] Lifetime lifetime, [CanBeNull] IWin32Window mainwin)
    {
      if (lifetime == null) throw new ArgumentNullException(nameof(lifetime));
      var hwndActive = User32Dll.GetActiveWindow();
      var fallback = "";
      // With no active window in this thread, the main window becomes the restore target; if
      // mainwin is null too, nothing is restored.
      if (hwndActive == null)
      { // we don't control the focus at all
        fallback = " (fallback to main window activated, as there's no active window)";
        hwndActive = mainwin == null ? (void*)0 : (void*)mainwin.Handle;
      }

      if (Progress.TrackFocus.OptionTrace)
        Logger.LogMessage("[Focus] PushFocusedWindowState: pushing the active window {0}{1}.", StringUtil.ToHexString(hwndActive), fallback);

      // Note that this next AddAction is about focus-restore only, not anything else!
      lifetime.AddAction(() =>
      {
        var hwnd = mainwin == null ? (void*)0 : (void*)mainwin.Handle;

        // The saved window may have been destroyed by the time the lifetime ends, so it falls back
        // to the main window.
        if (User32Dll.IsWindow(hwndActive) == 0)
          hwndActive = hwnd;

        if (User32Dll.IsWindow(hwndActive) != 0)
          User32Dll.SetActiveWindow(hwndActive);

        // after we restored the focus locally, we must make the low-level window manager
        // resync focus state to the new application state
        if (hwndActive != null)
          ShowFocusCatcher(hwndActive);
      });
    }

    /// <summary>
    /// Disables all enabled top-level windows in the current thread and the parent of
    /// <paramref name="hwndModalWindow"/>, except for <paramref name="hwndModalWindow"/> itself.
    /// Saves the active window and restores it back when given <paramref name="lifetime"/> terminates.
    /// </summary>
    public static void PushModalWindowEnabledState([NotNull] Lifetime lifetime, IntPtr hwndModalWindow, IWin32Window mainWindow)
    {
      // The focus state is pushed before disabling. Lifetime actions run in reverse order, so
      // windows are re-enabled before activation is restored; a disabled window cannot be
      // activated.
      PushFocusedWindowState(lifetime, mainWindow);
      PushDisableWindowsButOne(lifetime, hwndModalWindow);
    }
    
    public static Rectangle SaveChildDialogPosition(Form form, IMainWindow mainwin)
    {
      // Stores the location as an offset from the main window's center, the inverse of
      // LoadChildDialogPosition. For example, a form at (700,400) with the center at (500,300) is
      // saved as (200,100).
      return new Rectangle(form.Location - (Size)Rects.GetCenter(mainwin.GetBounds()), form.Size);
    }


    /// <summary>
    /// Sets the owner of a given form, and makes sure it remains set.
    /// </summary>
    /// <remarks>
    /// <para>Use this method instead of the regular Form.Owner property to make sure the owner
    /// remains set even if the form's window handle is recreated.</para>
    /// </remarks>
    public static unsafe void SetOwnerReliable([NotNull] this Form form, [CanBeNull] IWin32Window owner)
    {
      #region Sanity check

      if (form == null)
        throw new ArgumentNullException(nameof(form));

      if (owner == null)
        return;

      var hwndOwner = (void*)owner.Handle;
      if (hwndOwner == null || User32Dll.IsWindow(hwndOwner) == 0)
        return;

      if (form.IsDisposed)
        return;

      #endregion

      Action FApply = () =>
      {
        // Once the owner window dies the captured handle is cleared, so later handle recreations
        // never reattach a stale handle.
        if (hwndOwner == null || User32Dll.IsWindow(hwndOwner) == 0)
        {
          hwndOwner = null;
          return;
        }

        if (form.IsDisposed)
          return;

        // GWLP_HWNDPARENT on a top-level window sets its owner, not a WS_CHILD parent.
        User32Dll.SetWindowLongPtrW((void*)form.Handle, WinAPIConstants.GWLP_HWNDPARENT, hwndOwner);
      };

      // HandleCreated is raised when the form window handle is recreated. The code in FApply
      // restores the owner relation. Within HandleCreated the new window handle is not fully
      // initialized yet, so we use BeginInvoke to continue a bit later.
      form.HandleCreated += (sender, args) =>
      {
        // added this so a racing handle-dispose/handle-create does not cause boom
        JetDispatcher.CurrentDispatcher.BeginInvoke("SetFormOwner", FApply);
      };

      // Restore the owner relation whenever the form visibility changes as well.
      form.VisibleChanged += (sender, args) => FApply();

      if (form.IsHandleCreated) 
        FApply();
    }
    
    /// <summary>
    /// Sets the owner window of a given <paramref name="window"/> to <paramref name="parentWindow"/>.
    /// </summary>
    public static unsafe void SetParentWindow([NotNull] IWin32Window window, [NotNull] IWin32Window parentWindow)
    {
      if (window == null) throw new ArgumentNullException("window");
      if (parentWindow == null) throw new ArgumentNullException("parentWindow");
      User32Dll.SetWindowLongPtrW((void*)window.Handle, WinAPIConstants.GWLP_HWNDPARENT, (void*)parentWindow.Handle);
    }


    /// <summary>
    /// Briefly shows a tiny popup window over the root of <paramref name="hwndTopmost"/>, so that
    /// the system resynchronizes its focus state.
    /// </summary>
    private static unsafe void ShowFocusCatcher(void* hwndTopmost)
    {
      var hwnd = User32Dll.GetFocus();
      var hwndActive = User32Dll.GetActiveWindow();

      // The popup is attached to the root window so that the whole top-level window resyncs its
      // focus.
      hwndTopmost = User32Dll.GetAncestor(hwndTopmost, WinAPIConstants.GA_ROOT);

      var focusCatcherWindow = new NativeWindow();

      focusCatcherWindow.CreateHandle(new CreateParams
      {
        Caption = "Focus Catcher Window",
        ClassStyle = 0,
        Parent = (IntPtr)hwndTopmost,
        X = 0, Y = 0, Width = 1, Height = 1,
        Style = unchecked((int)0x90010000),
      });

      var hwndFocusCatcher = (void*)focusCatcherWindow.Handle;

      // One pump after creation lets the window finish initializing before it is shown; one pump
      // after showing lets activation messages be processed before it is destroyed.
      JetDispatcher.PumpMessagesOnce();

      User32Dll.ShowWindow(hwndFocusCatcher, WinAPIConstants.SW_SHOWNORMAL);

      JetDispatcher.PumpMessagesOnce();

      User32Dll.DestroyWindow(hwndFocusCatcher);

      if (Progress.TrackFocus.OptionTrace)
      {
        var hwnd2 = User32Dll.GetFocus();
        var hwndActive2 = User32Dll.GetActiveWindow();
        Logger.LogMessage("[Focus] ShowFocusCatcher for {0} done. Active/Focused before: {1}/{2}, after: {3}/{4}.", StringUtil.ToHexString(hwndTopmost), StringUtil.ToHexString(hwndActive), StringUtil.ToHexString(hwnd), StringUtil.ToHexString(hwndActive2), StringUtil.ToHexString(hwnd2));
      }
    }


    /// <summary>
    /// Gets the active WPF window of the current application.
    /// </summary>
    /// <returns><see cref="System.Windows.Window"/> or <c>null</c>, if there is no 
    ///   WPF application or none of its windows is active.</returns>
    public static SysWindow GetActiveWindow()
    {
      var wpfapp = System.Windows.Application.Current;
      if (wpfapp == null)
      {
        return null;
      }

      // SingleOrDefault throws if more than one WPF window reports IsActive.
      return wpfapp.Windows.Cast<SysWindow>().
        SingleOrDefault(x => x.IsActive);
    }

    [Obsolete("This one uses PlatformObsoleteStatics, so call an overload which specifies the product name.")]
    [NotNull]
    public static string PrependCaptionWithProductName([NotNull] string caption)
    {
      return PrependCaptionWithProductName(caption, PlatformObsoleteStatics.HasInstance ? PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>() : null);
    }

    [NotNull]
    public static string PrependCaptionWithProductName([NotNull] string caption, [CanBeNull] IApplicationDescriptor product)
    {
      if (caption == null) throw new ArgumentNullException(nameof(caption));
      var productName = product != null ? product.ProductName : Defines.ProductName;
      // An empty caption becomes just the product name; a caption already starting with the name
      // is left unchanged, so repeated calls do not duplicate the prefix.
      if (caption.Length == 0)
        caption = productName;
      else if (!caption.StartsWith(productName))
      {
        caption = productName + " – " + caption;
      }

      return caption;
    }


    /// <summary>
    /// Data constant for the Modality specification;
    /// 
    /// <para>the actual processing depends on the particular implementation of a framework, because it may be implemented via
    /// Window.ShowDialog that returns a Nullable Bool (Nullability is the main indicator of the modal failure) or MessageBox.Show
    /// that returns DialogResult enum (that can hold 'Cancel' which isn't any natural indicator of the modal failure) or some other
    /// modal facilities (say, our own)</para>
    /// </summary>
    public static readonly DataConstant<Boxed<Modality>> ShowDialogModality
      = new DataConstant<Boxed<Modality>>("ShowOptionsModality");

    public enum Modality
    {
      /// <summary>Does not lock the GUI</summary>
      Nonmodal = 0,

      /// <summary>Locks the GUI until the calling stack comes back to the message pump</summary>
      Modal = 1,

      /// <summary>Locks the GUI until the calling stack finishes execution</summary>
      ModalThisStack = 2,
    }


    public static Boolean? ShowDialogWithGuardedCreation(
      [NotNull]Lifetime lifetime,
      Modality modality,
      [NotNull]Func<LifetimeDefinition, Lifetime, SysWindow> FCreateView,
      [NotNull]IThreading threading,
      [CanBeNull] [Optional] Object ownerwindow)
    {
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));

      if (FCreateView == null)
        throw new ArgumentNullException(nameof(FCreateView));

      if (threading == null)
        throw new ArgumentNullException(nameof(threading));

      Boolean? retval = null;

      Logger.Catch(() => Lifetimes.Define(lifetime, "OptionsDialog", (lifetimeDefinitionDialog, lifetimeDialog) =>
      {
        switch (modality)
        {
          case Modality.Nonmodal:
            {
              // Creation runs through the reentrancy guard and may be queued, so the window may
              // open after this method returns; the result stays null.
              threading.ReentrancyGuard.ExecuteOrQueue(lifetimeDialog, "ShowDialogNonmodally", () =>
              {
                var view = FCreateView(lifetimeDefinitionDialog, lifetimeDialog);

                if (ownerwindow is SysWindow)
                {
                  view.Owner = (SysWindow)ownerwindow;
                  view.Show();
                }
                else if (ownerwindow is IWin32Window)
                {
                  new System.Windows.Interop.WindowInteropHelper(view).Owner = ((IWin32Window)ownerwindow).Handle;
                  view.Show();
                }
                else if (ownerwindow != null)
                {
                  var exception = new InvalidOperationException(String.Format("Cannot understand the owner window specification of type {0}.", ownerwindow.GetType().Name.QuoteIfNeeded()));
                  Logger.LogException(exception);
                  view.Show();
                }
                else
                {
                  view.Show();
                }
              });

              return;
            }

          case Modality.Modal:
            {
              // Defers until no guard is active, then recurses as ModalThisStack. If queued,
              // retval is assigned too late and the caller receives null.
              threading.ExecuteOrQueueWhenNotGuarded(lifetime, "ShowDialogModallyWhenNotGuarded", () =>
              {
                retval = ShowDialogWithGuardedCreation(lifetime, Modality.ModalThisStack, FCreateView, threading,
                  ownerwindow);
              });

              return;
            }

          case Modality.ModalThisStack:
            {
              SysWindow view = null;
              // Only creation is guarded; ShowDialog runs outside the guard because it pumps
              // messages until closed.
              threading.ReentrancyGuard.Execute("ShowDialogModally", () =>
              {
                view = FCreateView(lifetimeDefinitionDialog, lifetimeDialog);
              });

              if (ownerwindow is SysWindow)
              {
                // the owner should be WPF
                view.Owner = (SysWindow) ownerwindow;
                retval = view.ShowDialog();
              }
              else if (ownerwindow is IWin32Window)
              {
                new System.Windows.Interop.WindowInteropHelper(view).Owner = ((IWin32Window) ownerwindow).Handle;
                retval = view.ShowDialog();
              }
              else if (ownerwindow != null)
              {
                var exception = new InvalidOperationException(String.Format("Cannot understand the owner window specification of type {0}.", ownerwindow.GetType().Name.QuoteIfNeeded()));
                Logger.LogException(exception);
                retval = view.ShowDialog();
              }
              else
                retval = view.ShowDialog();

              return;
            }

          default:
            throw new ArgumentOutOfRangeException(nameof(modality), modality, "Invalid modality.");
        }
      }));

      // Null when the dialog was shown non-modally, the modal show was deferred, or Logger.Catch
      // swallowed an exception.
      return retval;
    }

  }
}
