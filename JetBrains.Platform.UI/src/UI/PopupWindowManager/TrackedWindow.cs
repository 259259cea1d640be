/*
 * A WPF popup window whose visibility, hiding triggers and size are driven by observable
 * properties tied to one lifetime. A caller's wish to show it is ANDed with application activity
 * to decide whether it is visible. Context events chosen by HideFlags, and focus loss, push that
 * wish back to false. Size comes from measuring the first visual child and converting between
 * client and window size through the non-client frame and DPI. The layouter then clamps that size
 * and places the window with SetWindowPos. Terminating the lifetime closes the window, and closing
 * the window terminates the lifetime.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.ComponentModel;
using System.Windows.Threading;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Avalon.Interop;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.UI.Avalon;
using InteropHelpers = JetBrains.UI.Interop.Helpers;


namespace JetBrains.UI.PopupWindowManager
{
  public class TrackedWindow: Window, IPopupWindow, IDisposable
  {
    #region Constructors

    public TrackedWindow([NotNull] LifetimeDefinition lifetimeDefinition, [NotNull] IPopupLayouter layouter, [NotNull] IPopupWindowContext popupWindowContext, [NotNull] PopupWindowMutex mutex, HideFlags hideflags, bool wantsfocus, [CanBeNull] PopupWindowManager popupWindowManager, [NotNull] IProperty<bool> isApplicationActive)
    {
      if (lifetimeDefinition == null)
        throw new ArgumentNullException("lifetimeDefinition");
      if (layouter == null)
        throw new ArgumentNullException("layouter");
      if (popupWindowContext == null)
        throw new ArgumentNullException("popupWindowContext");
      if (mutex == null)
        throw new ArgumentNullException("mutex");
      if (isApplicationActive == null)
        throw new ArgumentNullException("isApplicationActive");
      // The lifetime definition is required to be terminated at some point. Closing or disposing
      // the window does that.
      lifetimeDefinition.EnsureEverTerminated_SingleThreaded("TrackedWindow");

      myLifetime = lifetimeDefinition.Lifetime;
      myLifetimeDefinition = lifetimeDefinition;
      myMutex = mutex;
      myLayouter = layouter;
      myPopupWindowContext = popupWindowContext;
      this.HideFlags.Value = hideflags;
      myWantsFocus = wantsfocus;

      // Order of initialization
      Init(popupWindowManager, isApplicationActive);
    }

    #endregion

    #region Private Methods

    private void AttachEvents([CanBeNull] PopupWindowManager popupWindowManager)
    {
      Logger.LogMessage("[TW] TrackedWindow AttachEvents.");

      // Ending the lifetime closes the window, however the termination was started.
      myLifetime.AddAction(Close);

      Action<PropertyChangedEventArgs<HideFlags>> hideFlagsChange = OnHideFlagsChange;
      // Advise delivers changes with old and new values, so event subscriptions follow every
      // change of the HideFlags value.
      myHideFlags.Change.Advise(myLifetime, hideFlagsChange);


      if (myLayouter != null)
        myLayouter.Layout.Change.Advise_HasNew(myLifetime, UpdatePopupLayout);
      // The window is listed with the manager only for the lifetime, and it is taken off the list
      // when that ends.
      if (popupWindowManager != null)
        popupWindowManager.PopupWindows.Add(myLifetime, this);
    }

    private void BindProperties([NotNull] IProperty<bool> isApplicationActive)
    {
      // ShouldBeVisible is WannaBeVisible AND isApplicationActive. A window that is asked to show
      // while the application is inactive appears once the application becomes active.
      PropertyBinding.CreateAndMultibinding(myLifetime, myWannaBeVisible, isApplicationActive, myShouldBeVisible);
      myShouldBeVisible.Change.Advise(myLifetime, OnShouldBeVisibleChanged);
      // After this, only the window's own cookie can write IsGlassified.
      IsGlassified.EnsureReadonly(myReadonlyCookie);
    }

    /// <summary>
    /// Turns a window size in device pixels into a WPF client size. AdjustWindowRectEx grows a 500
    /// by 500 rectangle by the frame for this window's styles, and that growth, after
    /// Rects.Normalize, is subtracted. For example, a 300 by 200 window with a 16 by 39 frame gives
    /// 284 by 161 before conversion to device-independent units. If the window allows transparency
    /// or the call fails, the size is left unadjusted and a message is logged.
    /// </summary>
    private Size GetClientRoomFromWindowRoom(System.Drawing.Size size, HwndSource hwnds)
    {
      var inflation = new RECT(0, 0, 500, 500);
      RECT inflated = inflation;
      if (!AllowsTransparency && Win32Declarations.AdjustWindowRectEx(ref inflated, (uint)InteropHelpers.GetWindowStyle(hwnds.Handle),
        0, (uint)InteropHelpers.GetWindowExStyle(hwnds.Handle)) != 0) {
        size -= Rects.Normalize(((System.Drawing.Rectangle)inflated).Size - ((System.Drawing.Rectangle)inflation).Size);
      } else {
        Logger.LogMessage("[TW] Failed to adjust the room for nonclient area. {0}", new Win32Exception().Message);
      }
      Size sz = size.ToAvalonSize(DpiResolution.DeviceIndependent96Dpi);
      if (hwnds.CompositionTarget == null) return sz;
      return (Size)hwnds.CompositionTarget.TransformFromDevice.Transform((Vector)sz);
    }

    /// <summary>
    /// The inverse of GetClientRoomFromWindowRoom. It maps the WPF size to device pixels, rounds
    /// it, and then adds the non-client frame growth.
    /// </summary>
    private System.Drawing.Size GetWindowRoomFromClientRoom(Size size, HwndSource hwnds)
    {
      Size transformed = hwnds.CompositionTarget != null
        ? (Size)hwnds.CompositionTarget.TransformToDevice.Transform((Vector)size)
        : size;
      System.Drawing.Size res = transformed.ToWinFormsSizeRounded(DpiResolution.DeviceIndependent96Dpi);
      var inflation = new RECT(0, 0, 500, 500);
      RECT inflated = inflation;
      if (!AllowsTransparency
          && Win32Declarations.AdjustWindowRectEx(ref inflated, (uint)InteropHelpers.GetWindowStyle(hwnds.Handle), 0, (uint)InteropHelpers.GetWindowExStyle(hwnds.Handle)) != 0) {
        res += Rects.Normalize(((System.Drawing.Rectangle) inflated).Size - ((System.Drawing.Rectangle) inflation).Size);
      } else {
        Logger.LogMessage("[TW] Failed to adjust the room for nonclient area. {0}", new Win32Exception().Message);
      }
      return res;
    }

    /// <summary>
    /// Order matters here. The first layout runs before any layouter change can call
    /// UpdatePopupLayout, and the HideFlags subscription exists before the visibility binding can
    /// show the window.
    /// </summary>
    private void Init([CanBeNull] PopupWindowManager popupWindowManager, [NotNull]IProperty<bool> isApplicationActive)
    {
      UpdatePopupLayout();
      AttachEvents(popupWindowManager);
      BindProperties(isApplicationActive);
    }

    /// <summary>
    /// Unsubscribes the triggers of the old flag set, then subscribes those of the new one. This
    /// way each set flag has exactly one OnHideSignal handler on its Context event.
    /// </summary>
    private void OnHideFlagsChange(PropertyChangedEventArgs<HideFlags> args)
    {
      if (args.HasOld) {
        HideFlags hideflags = args.Old;
        if ((hideflags & JetBrains.UI.PopupWindowManager.HideFlags.AnyOtherAction) != 0)
          Context.AnyOtherAction -= OnHideSignal;
        if ((hideflags & JetBrains.UI.PopupWindowManager.HideFlags.Scrolling) != 0)
          Context.Scroll -= OnHideSignal;
        if ((hideflags & JetBrains.UI.PopupWindowManager.HideFlags.SelectionChanged) != 0)
          Context.SelectionChanged -= OnHideSignal;
        // A window that wants focus handles deactivation in OnDeactivated instead, through
        // FocusLoss.
        if ((hideflags & JetBrains.UI.PopupWindowManager.HideFlags.Deactivated) != 0 && !WantsFocus)
          Context.Deactivated -= OnHideSignal;
        if ((hideflags & JetBrains.UI.PopupWindowManager.HideFlags.Escape) != 0)
          Context.EscapePressed -= OnHideSignal;
      }

      if (args.HasNew) {
        HideFlags hideflags = args.New;
        if ((hideflags & JetBrains.UI.PopupWindowManager.HideFlags.AnyOtherAction) != 0)
          Context.AnyOtherAction += OnHideSignal;
        if ((hideflags & JetBrains.UI.PopupWindowManager.HideFlags.Scrolling) != 0)
          Context.Scroll += OnHideSignal;
        if ((hideflags & JetBrains.UI.PopupWindowManager.HideFlags.SelectionChanged) != 0)
          Context.SelectionChanged += OnHideSignal;
        if ((hideflags & JetBrains.UI.PopupWindowManager.HideFlags.Deactivated) != 0 && !WantsFocus) // WantsFocus is more powerful
          Context.Deactivated += OnHideSignal;
        if ((hideflags & JetBrains.UI.PopupWindowManager.HideFlags.Escape) != 0)
          Context.EscapePressed += OnHideSignal;
      }
    }

    private void OnHideSignal(object sender, EventArgs e)
    {
      HideWindow();
    }

    private void OnShouldBeVisibleChanged(PropertyChangedEventArgs<bool> args)
    {
      if (IsDisposed)
        return;
      // Shows on any change to true, and hides only when the old value was true. A change from no
      // value to false does nothing.
      if (args.HasNew && args.New)
        OnShouldBeVisibleChanged_Show();
      else if (args.HasOld && args.Old)
        OnShouldBeVisibleChanged_Hide();
    }

    private void OnShouldBeVisibleChanged_Hide()
    {
      switch (HideMethod) {
        case FormHideMethod.Visibility:
          Hide();
          break;
        case FormHideMethod.Closing:
          Close();
          break;
        default:
          // Any value other than Visibility or Closing throws here.
          throw new InvalidOperationException(string.Format("The form hide method “{0}” is not supported.", myHideMethod));
      }
    }

    private void OnShouldBeVisibleChanged_Show()
    {
      UpdatePopupLayout();
      Show();
    }

    private void OnShouldHaveGlassChanged(PropertyChangedEventArgs<bool> args)
    {
      bool shouldhaveglass = args.HasNew && args.New;
      bool glassified = Helpers.Glassify(this, shouldhaveglass, Helpers.NoWindowHandleAction.Ignore);
      // Records glass as on only if it was requested and Glassify succeeded. If there is no handle
      // yet, Glassify is told to ignore the request.
      IsGlassified.SetValue(shouldhaveglass && glassified, myReadonlyCookie); // needed if the window has the handle already
    }

    private void UpdatePopupLayout()
    {
      // The flag blocks nested calls, since measuring and setting the size can trigger layout
      // again.
      if (myUpdatePopupLayoutReentrancyFlag) // NOTE: may throw DataBindingException if run in a binding context if not guarded.
        return;
      try {
        // Each early return leaves the window as it is: no layouter, a layout mode other than
        // Full, no content, no handle, or no UIElement first child.
        if (Layouter == null) // NOTE: actually this branch does not happen because we check this field somewhere else
          return;
        if (LayoutMode != PopupWindowLayoutMode.Full)
          return;
        if (!HasContent)
          return;
        if (Handle == IntPtr.Zero) // when HwndSource is recreated
          return;
        if (VisualChildrenCount == 0)
          return;
        var child = GetVisualChild(0) as UIElement;
        if (child == null)
          return;

        myUpdatePopupLayoutReentrancyFlag = true;
        try {
          HwndSource hwnds = HwndSource;
          // Measuring with unbounded space gives the child's natural size.
          child.Measure(new Size(Double.MaxValue, Double.MaxValue));
          myLayouter.Size.Value = GetWindowRoomFromClientRoom(child.DesiredSize, hwnds);
          // The layouter may clamp the requested size. When it does, the child is measured again
          // inside the allowed room, and the size is requested again.
          if (myLayouter.Layout.Value.Size != myLayouter.Size.Value) {
            // The control's desired size is greater than maximum allowed window size.
            // Force the control to fit the allowed space, after that update the window
            // size as well. It is because the document control may not adjust its
            // minimal required size if the non-client area has bigger size than requested
            // through SetWindowPos call.
            child.Measure(GetClientRoomFromWindowRoom(myLayouter.Layout.Value.Room.Size, hwnds));
            myLayouter.Size.Value = GetWindowRoomFromClientRoom(child.DesiredSize, hwnds);
          }
          System.Drawing.Rectangle bounds = myLayouter.Layout.Value.Bounds;
          var flags = (SetWindowPosFlags.SWP_NOZORDER | SetWindowPosFlags.SWP_NOACTIVATE | SetWindowPosFlags.SWP_NOOWNERZORDER);
          // Moves and sizes the window to the layouter's bounds without changing z-order or
          // activating it.
          Win32Declarations.SetWindowPos(Handle, IntPtr.Zero, bounds.Left, bounds.Top, bounds.Width, bounds.Height, flags);
        } finally {
          myUpdatePopupLayoutReentrancyFlag = false;
        }
      } catch (Exception ex) {
        // Layout failures are logged and not propagated, because this runs from dispatcher
        // callbacks and property handlers.
        Logger.LogException(ex);
      }
    }

    #endregion Private Methods

    #region Protected Methods

    // Force our delayed layout to occur after Avalon default layout to reaxct on 
    // constraint changes issued in layout event handler.
    protected override Size MeasureOverride(Size availableSize)
    {
      // Each measure pass queues a popup layout at ContextIdle priority. It then runs after the
      // pending WPF layout has finished.
      Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(UpdatePopupLayout));
      return base.MeasureOverride(availableSize);
    }

    protected override void OnClosed(EventArgs e)
    {
      base.OnClosed(e);
      // A window closed by any path ends the lifetime, which releases every subscription made
      // against it.
      myLifetimeDefinition.Terminate();
    }

    protected override void OnDeactivated(EventArgs e)
    {
      base.OnDeactivated(e);
      // FocusLoss hides only windows that want focus. Windows that don't want focus use the
      // Deactivated flag through Context.
      if ((HideFlags.Value & JetBrains.UI.PopupWindowManager.HideFlags.FocusLoss) != 0 && WantsFocus) {
        HideWindow();
      }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);
      // Glass depends on the window handle, so it is bound only once the source exists. It is on
      // when Glassify AND DWM composition are both true.
      PropertyBinding.CreateAndMultibinding(myLifetime, Glassify, DwmStatus.IsDwmCompositionEnabled, myShouldHaveGlass);
      myShouldHaveGlass.Change.Advise(myLifetime, OnShouldHaveGlassChanged);
    }

    #endregion

    #region Public Methods

    void IDisposable.Dispose()
    {
      myLifetimeDefinition.Terminate();
    }

    /// <summary>
    /// Only clears the wish. The window actually hides through the ShouldBeVisible handler.
    /// </summary>
    public void HideWindow()
    {
      myWannaBeVisible.Value = false;
    }

    public bool ShowWindow()
    {
      if (myLifetime.IsTerminated)
        throw new ObjectDisposedException(typeof(PopupFormController).FullName, "The popup window and its content have already been disposed.");
      if (myLayouter == null)
        throw new InvalidOperationException("The layouter has been deleted, but the object is not marked as disposed.");
      myWannaBeVisible.Value = true;
      // Returns whether the window is now meant to be visible. For example, it returns false while
      // the application is inactive, even though the request is kept.
      return myShouldBeVisible.Value;
    }

    #endregion

    #region Fields
    private FormHideMethod myHideMethod;
    [NotNull]
    private readonly IPopupLayouter myLayouter;
    [NotNull]
    private readonly LifetimeDefinition myLifetimeDefinition;
    [NotNull]
    private readonly PopupWindowMutex myMutex;
    [NotNull]
    private readonly IPopupWindowContext myPopupWindowContext;
    /// <summary>
    /// Set only for the duration of one UpdatePopupLayout pass.
    /// </summary>
    private bool myUpdatePopupLayoutReentrancyFlag;
    private readonly bool myWantsFocus;
    private readonly Lifetime myLifetime;
    private readonly Property<bool> myGlassify = new Property<bool>("Glassify", false);
    private readonly Property<HideFlags> myHideFlags = new Property<HideFlags>("HideFlags");
    private readonly Property<bool> myIsGlassified = new Property<bool>("IsGlassified", false);
    private PopupWindowLayoutMode myLayoutMode = PopupWindowLayoutMode.Full;
    [NotNull]
    private readonly StandardPreconditions.ReadonlyToken myReadonlyCookie = new StandardPreconditions.ReadonlyToken("TrackedWindow");
    private readonly Property<bool> myShouldBeVisible = new Property<bool>("ShouldBeVisible", false);
    private readonly Property<bool> myShouldHaveGlass = new Property<bool>("ShouldHaveGlass", false);
    private readonly Property<bool> myWannaBeVisible = new Property<bool>("WannaBeVisible", false);
    #endregion

    #region Properties

    public IProperty<bool> Glassify
    {
      get { return myGlassify; }
    }

    public IProperty<HideFlags> HideFlags
    {
      get { return myHideFlags; }
    }

    public IProperty<bool> IsGlassified
    {
      get { return myIsGlassified; }
    }

    public IPopupLayouter Layouter
    {
      get { return myLayouter; }
    }

    public bool WantsFocus
    {
      get { return myWantsFocus; }
    }

    protected IntPtr Handle
    {
      get { return new WindowInteropHelper(this).Handle; }
    }

    /// <summary>
    /// Throws until the native handle exists. UpdatePopupLayout checks Handle before it reads this.
    /// </summary>
    protected HwndSource HwndSource
    {
      get
      {
        IntPtr handle = Handle;
        if (handle == IntPtr.Zero)
          throw new InvalidOperationException(@"The HwndSource is not yet available — the window handle has not been created yet.");
        return HwndSource.FromHwnd(handle);
      }
    }

    public IPopupWindowContext Context
    {
      get { return myPopupWindowContext; }
    }

    public FormHideMethod HideMethod
    {
      get { return myHideMethod; }
      set { myHideMethod = value; }
    }

    /// <summary>
    /// The window counts as disposed once its lifetime is terminated, whether through Dispose,
    /// Close or the owner.
    /// </summary>
    public bool IsDisposed
    {
      get { return myLifetime.IsTerminated; }
    }

    public PopupWindowLayoutMode LayoutMode
    {
      get { return myLayoutMode; }
      set { myLayoutMode = value; }
    }

    public PopupWindowMutex Mutex
    {
      get { return myMutex; }
    }

    public bool Visible
    {
      get { return IsVisible; }
    }

    #endregion

    #region Events

    event EventHandler IPopupWindow.Closed
    {
      add { Closed += value; }
      remove { Closed -= value; }
    }

    #endregion
  }
}
