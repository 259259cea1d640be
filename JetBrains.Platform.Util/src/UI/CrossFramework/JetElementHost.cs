/*
 * Embeds a WPF element tree inside a WinForms control by creating an HwndSource child window whose
 * root visual is a RootDecorator holding the Child property's value. The source is rebuilt in
 * OnHandleCreated, kept at the control's size through WndProc, and torn down in DisposeHWndSource
 * and Dispose. Keyboard input flows both ways. Command keys, mnemonics and Tab entry are forwarded
 * from WinForms into the source, and WPF text that nothing handled goes back to WinForms
 * dialog-character processing. Tabbing off the edge of the WPF tree fires TabNextRequested, so the
 * top-level WinForms control picks the next control.
 */
using System;
using System.Globalization;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Resources;
using JetBrains.Util;
using JetBrains.Util.Special;
using Control = System.Windows.Forms.Control;
using Keys = System.Windows.Forms.Keys;
using MessageBox = System.Windows.MessageBox;
using MSG = System.Windows.Interop.MSG;
using Point = System.Windows.Point;
using Size = System.Drawing.Size;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using WinPoint = System.Drawing.Point;

namespace JetBrains.UI.CrossFramework
{
  /// <summary>
  /// Hosts a Windows Presentation Foundation (WPF) UIElement within a Win32 control.
  /// </summary>
  [ContentProperty("Child")]
  public class JetElementHost : Control
  {
    public JetElementHost([NotNull] UIElement child) : this() {
      if (child == null)
        throw new ArgumentNullException("child");

      // This constructor chains to the parameterless one first, so the Child change subscription
      // exists before Child.Value is set and the element lands in the decorator.
      Child.Value = child;
    }

    // Should be available for injection/variation from other assemblies 
    [NotNull] public readonly IProperty<UIElement> Child = new Property<UIElement>("JetElementHost::Child");


    /// <summary>
    /// Creates an instance of <see cref="JetElementHost"/>.
    /// </summary>
    public JetElementHost() {
      // The decorator is created once and kept when the handle is re-created; each new HwndSource
      // reuses it as its root visual.
      _decorator = new RootDecorator();
      // The subscription uses the eternal lifetime, so it lasts as long as the decorator.
      // OnTabNext's bool result becomes the signal's output, which OnNoMoreTabStops returns.
      _decorator.TabNextRequested.Advise_InOut(EternalLifetime.Instance, OnTabNext);

      // The framework doesn't have per-pixel mouse hit-testing transparency.
      // We have to turn off this flag to avoid weird mouse events.
      SetStyle(ControlStyles.SupportsTransparentBackColor, false);
      // Together with the empty OnPaint and OnPaintBackground, this makes WinForms paint nothing
      // here; the HwndSource child window draws the content.
      SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);

      // TAB & Shift+TAB processing in WHOLE avalon
      FocusManager.SetIsFocusScope(_decorator, true);
      // InputManager.Current outlives this control, so Dispose removes this handler again.
      InputManager.Current.PostProcessInput += InputManager_PostProcessInput;
      AutoSize = false;
      Dock = DockStyle.Fill;
      // Every Child change replaces the decorator's child; a null new value empties it.
      Child.Change.Advise(EternalLifetime.Instance, args => TopLevelElement.Child = args.GetNewOrNull());
    }


    /// <summary>
    /// Gets the top level element Avalon elements are parented off.
    /// </summary>
    public Decorator TopLevelElement {
      get { return _decorator; }
    }

    /// <summary>
    /// Converts the WinForms modifiers to the Avalon ones.
    /// </summary>
    private static ModifierKeys GetAvalonModifiers(Keys keys) {
      // Example: Ctrl+Shift+A arrives with the Control and Shift bits set and yields
      // Control|Shift.
      ModifierKeys mk = System.Windows.Input.ModifierKeys.None;

      if ((keys & Keys.Alt) == Keys.Alt)
        mk |= System.Windows.Input.ModifierKeys.Alt;

      if ((keys & Keys.Control) == Keys.Control)
        mk |= System.Windows.Input.ModifierKeys.Control;

      if ((keys & Keys.Shift) == Keys.Shift)
        mk |= System.Windows.Input.ModifierKeys.Shift;

      // WinForms has no Windows modifier bit, so the key code is compared with LWin and RWin
      // instead.
      if ((keys & Keys.KeyCode) == Keys.LWin || (keys & Keys.KeyCode) == Keys.RWin)
        mk |= System.Windows.Input.ModifierKeys.Windows;

      return mk;
    }

    /// <summary>
    /// Disposes the HwndSource if created, nulling it out.
    /// </summary>
    private void DisposeHWndSource() {
      // The decorator and the keyboard site are detached before disposing. Callers check
      // _hwndSource for null first, and the field is nulled so later calls see no source.
      _decorator.Sink = null;
      ((IKeyboardInputSink)_hwndSource).KeyboardInputSite = null;
      _hwndSource.Dispose();
      _hwndSource = null;
    }

    /// <summary>
    /// Focuses WinForms windows when the Avalon Window gets focus
    /// </summary>
    private IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
      // 0x0007 is WM_SETFOCUS, and wParam is the window losing focus. When focus comes from this
      // control itself, as after OnGotFocus focuses the decorator, nothing is done, so focus does
      // not bounce back; otherwise the WinForms side is focused too. Returning zero without
      // setting handled lets WPF still process the message.
      if (msg == 0x0007 && wParam != Handle)
        Focus();

      return IntPtr.Zero;
    }

    /// <summary>
    /// Passes unhandled text input of the Avalon tree to the WinForms dialog character processing.
    /// </summary>
    private void InputManager_PostProcessInput(object sender, ProcessInputEventArgs e) {
      // The event fires for input anywhere on the thread, so only input while keyboard focus is
      // inside this host's source is considered.
      if (_hwndSource == null || !((IKeyboardInputSink)_hwndSource).HasFocusWithin())
        return;

      // Only text input that no WPF element handled is passed on. It stays marked handled when
      // ProcessDialogChar consumes the first character, for example as a mnemonic.
      if (!e.StagingItem.Input.Handled && e.StagingItem.Input.RoutedEvent == TextCompositionManager.TextInputEvent) {
        var ev = (TextCompositionEventArgs) e.StagingItem.Input;
        string text = ev.Text;
        // SystemText carries characters typed with Alt, which leave Text empty.
        if (string.IsNullOrEmpty(text))
          text = ev.SystemText;

        // We do not process here combining characters because
        // They are converted to non-combining char by the Avalon.
        // So, they come to the EditControl already converted.
        if (!string.IsNullOrEmpty(text))
          e.StagingItem.Input.Handled = ProcessDialogChar(text[0]);
      }
    }

    /// <summary>
    /// Stretches the source window over the whole client area at 0,0 using the current Width and
    /// Height. Does nothing before the source exists.
    /// </summary>
    private void SetHWndSourceWindowPos() {
      if (_hwndSource != null)
        Win32Declarations.SetWindowPos(_hwndSource.Handle, IntPtr.Zero,
                                       0, 0, Width, Height, 0);
    }

    private bool OnTabNext(bool isForward) {
      // Walks up to the top-level control and asks it to select the next tab stop after this host,
      // with nesting and wrap-around. The return value says whether some control was selected.
      Control rootControl = this;
      while (rootControl.Parent != null)
        rootControl = rootControl.Parent;
      return rootControl.SelectNextControl(this, isForward, true, true, true);
    }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        // The finally block makes sure the input handler is removed and a disposable child is
        // disposed even if disposing the source throws; the host owns that child.
        try {
          if (_hwndSource != null)
            DisposeHWndSource();
        } finally {
          InputManager.Current.PostProcessInput -= InputManager_PostProcessInput;
          var disposable = Child.Value as IDisposable;
          if (disposable != null)
            disposable.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    protected override bool IsInputChar(char charCode) {
      // Every character counts as input for this control rather than as a dialog character. Dialog
      // characters are offered back in InputManager_PostProcessInput once WPF leaves them
      // unhandled.
      return true;
    }

    protected override void OnGotFocus(EventArgs e) {
      base.OnGotFocus(e);
      // Moves keyboard focus into the WPF tree. The resulting WM_SETFOCUS is ignored by
      // HwndSourceHook because it comes from this control.
      _decorator.Focus();
    }

    protected override void OnHandleCreated(EventArgs e) {
      // A re-created handle gets a fresh source, so the old one, parented to the destroyed window,
      // is disposed first.
      if (_hwndSource != null)
        DisposeHWndSource();

      var cp = CreateParams;
      // The source copies the control's class style, window styles and size but is parented to
      // this control's handle, making it a child window that reports messages to HwndSourceHook.
      var hwndSourceParameters = new HwndSourceParameters(Text, cp.Width, cp.Height) {
                                                                                        WindowClassStyle = (int) cp.ClassStyle,
                                                                                        WindowStyle = cp.Style,
                                                                                        ExtendedWindowStyle = cp.ExStyle,
                                                                                        ParentWindow = Handle,
                                                                                        HwndSourceHook = HwndSourceHook
                                                                                      };
      _hwndSource = new HwndSource(hwndSourceParameters) {RootVisual = _decorator};
      _decorator.Sink = _hwndSource;
      // The base method runs after the source and Sink are set, so HandleCreated handlers already
      // see a working source.
      base.OnHandleCreated(e);
    }

    protected override void OnLeave(EventArgs e) {
      // Clears the logical focus remembered in the decorator's focus scope once focus leaves the
      // host.
      FocusManager.SetFocusedElement(_decorator, null);
      base.OnLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e) {}

    protected override void OnPaintBackground(PaintEventArgs pevent) {}

    [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      // The WinForms message is copied into a WPF MSG so the source can try it as an accelerator
      // first; only keys it does not claim go to the base method.
      var m = new MSG {hwnd = msg.HWnd, lParam = msg.LParam, wParam = msg.WParam, message = msg.Msg};
      ModifierKeys mk = GetAvalonModifiers(keyData);
      if (((IKeyboardInputSink)_hwndSource).TranslateAccelerator(ref m, mk))
        return true;

      return base.ProcessCmdKey(ref msg, keyData);
    }

    [UIPermission(SecurityAction.LinkDemand, Window = UIPermissionWindow.AllWindows)]
    protected override bool ProcessMnemonic(char charCode) {
      // The character is upper-cased in the current culture before the check, so 'f' becomes "F".
      // A registered key is processed in the source's scope and consumed.
      string mnemonic = Char.ToUpper(charCode, CultureInfo.CurrentCulture).ToString(CultureInfo.CurrentCulture);
      if (AccessKeyManager.IsKeyRegistered(_hwndSource, mnemonic)) {
        AccessKeyManager.ProcessKey(_hwndSource, mnemonic, false);
        return true;
      }
      return base.ProcessMnemonic(charCode);
    }

    protected override void Select(bool directed, bool forward) {
      if (directed) {
        // Tabbing in forwards enters the WPF tree at its first stop, and tabbing in backwards at
        // its last. WithNotNull skips this when there is no source.
        var request = new TraversalRequest(forward ? FocusNavigationDirection.First : FocusNavigationDirection.Last);
        ((IKeyboardInputSink)_hwndSource).WithNotNull(sink => sink.TabInto(request));
      } else if (Child.Value != null)
        Child.Value.Focus();

      // The base method still runs so WinForms completes its own selection of this control.
      base.Select(directed, forward);
    }

    [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
    [SecurityPermission(SecurityAction.InheritanceDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
    protected override void WndProc(ref Message m) {
      switch ((WindowsMessages)m.Msg) {
        case WindowsMessages.WM_MOVE:
        case WindowsMessages.WM_SIZE:
        case WindowsMessages.WM_WINDOWPOSCHANGING:
        case WindowsMessages.WM_WINDOWPOSCHANGED:
          // The base method runs first so that Width and Height are updated before the source
          // window is resized to them.
          base.WndProc(ref m);
          SetHWndSourceWindowPos();
          break;
        case WindowsMessages.WM_SETREDRAW:
          // Redraw-off messages outside design mode are consumed here; all other WM_SETREDRAW
          // messages reach the base.
          if (DesignMode || m.WParam != IntPtr.Zero)
            base.WndProc(ref m);
          break;
        case WindowsMessages.WM_PARENTNOTIFY:
        case WindowsMessages.OCM_PARENTNOTIFY:
          base.WndProc(ref m);
          // A child window, such as the source window, was created under this control. Its resize
          // is posted with BeginInvoke to run after the current message completes.
          if (Macros.LOWORD(m.WParam) == (int)WindowsMessages.WM_CREATE)
            BeginInvoke(new MethodInvoker(SetHWndSourceWindowPos));
          break;
        default:
          base.WndProc(ref m);
          break;
      }
    }

    protected override Size DefaultSize {
      // Size used before the control is docked or sized explicitly.
      get { return new Size(320, 200); }
    }

    #region RootDecorator

    /// <summary>
    /// Root Decorator, that is created for the Avalon tree
    /// Prevents the Handle propagation outside an Avalon tree.
    /// Allows keyboard navigation outside an Avalon tree, that is
    /// crucial feature of the host.
    /// </summary>
    public class RootDecorator : Border, IKeyboardInputSite
    {
      /// <summary>
      /// Fired by OnNoMoreTabStops with true for forward and false for backward. The host's
      /// OnTabNext answers whether focus moved.
      /// </summary>
      public readonly ISignal<InOutEventArgs<bool, bool>> TabNextRequested =
        new Signal<InOutEventArgs<bool, bool>>(EternalLifetime.Instance, "TabNextRequested");

      static RootDecorator() {
        // Continue mode lets Tab and arrow navigation run off the decorator's edges instead of
        // wrapping inside it.
        KeyboardNavigation.DirectionalNavigationProperty.OverrideMetadata(typeof(RootDecorator), 
          new FrameworkPropertyMetadata(KeyboardNavigationMode.Continue));
        KeyboardNavigation.TabNavigationProperty.OverrideMetadata(typeof(RootDecorator), 
          new FrameworkPropertyMetadata(KeyboardNavigationMode.Continue));
      }

      public RootDecorator() {
        // Binds the background to the system control colour as a dynamic resource, so it follows
        // changes to that colour.
        SetValue(BackgroundProperty, new DynamicResourceExtension(SystemColors.ControlBrushKey).ProvideValue(null));
      }

      #region IKeyboardInputSite

      /// <summary>
      /// Nothing to release.
      /// </summary>
      void IKeyboardInputSite.Unregister() {}

      /// <summary>
      /// Only Next and Previous map to a direction. First, Last and the arrow directions leave
      /// isForward null and return false, so focus stays in the WPF tree. Any exception, including
      /// the one for a null request, is logged and turns into false.
      /// </summary>
      bool IKeyboardInputSite.OnNoMoreTabStops([NotNull] TraversalRequest request) {
        try {
          if (request == null)
            throw new ArgumentNullException("request");

          bool? isForward = null;
          switch (request.FocusNavigationDirection) {
            case FocusNavigationDirection.Next:
              isForward = true;
              break;
            case FocusNavigationDirection.Previous:
              isForward = false;
              break;
          }

          return isForward.HasValue && TabNextRequested.FireInOut(isForward.Value);
        } catch (Exception e) {
          Logger.LogException(e);
          return false;
        }
      }

      /// <summary>
      /// Set to the HwndSource in OnHandleCreated and cleared in DisposeHWndSource.
      /// </summary>
      public IKeyboardInputSink Sink {
        get; set;
      }
      #endregion
    }

    #endregion

    #region Private Data

    private readonly RootDecorator _decorator;
    /// <summary>
    /// Null before the handle exists and after disposal.
    /// </summary>
    private HwndSource _hwndSource;

    #endregion
  }
}
