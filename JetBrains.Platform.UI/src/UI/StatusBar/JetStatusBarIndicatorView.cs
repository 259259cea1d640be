/*
 * A Win32 child window that hosts one status-bar indicator. It draws the indicator's windowless
 * control over a status-bar background and turns raw mouse messages into the indicator's Click,
 * DoubleClick and ContextMenu signals. It also supplies the cursor and tooltips, reports a desired
 * size and accepts layout. InitDataFlow binds the indicator's WindowlessControl, Margin and IsHot
 * into private properties, and changes to them raise GottenDirty, which invalidates the window,
 * and WantsResize. One lifetime definition owns the hover timer, those bindings and every
 * context-menu lifetime; ending it through Dispose detaches the native handle. CreateControl must
 * run before Bounds, Visible, painting or layout act on anything, since they all work through
 * Handle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.Interop.Modules;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Wrappers;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Services;
using JetBrains.UI.Tooltips;
using JetBrains.UI.Interop;
using static JetBrains.UI.Options.Helpers.Controls;
using JetBrains.UI.Application;
using JetBrains.Util;
using Timer = JetBrains.UI.Options.Helpers.Controls.Timer;
using ControlPaint = JetBrains.Interop.Modules.ControlPaint;

namespace JetBrains.UI.StatusBar
{
    public class JetStatusBarIndicatorView : 
        NativeWindow, ITooltipProvider, IDisposable, IConstrainableControl
    {
        /// <summary>
        /// Polls every 0.3 seconds while the window is hovered, because its enabled state follows
        /// myIsHovered; each tick clears hover once the cursor has left the window rectangle.
        /// </summary>
        private readonly Timer myTimerHover;
        /// <summary>
        /// Starts with a fresh indicator so the property never holds null, even before the
        /// constructor stores the real data.
        /// </summary>
        protected readonly IProperty<JetStatusBarIndicator> myData = new Property<JetStatusBarIndicator>("Data", new JetStatusBarIndicator());
        private readonly LifetimeDefinition myLifetimeDefinition;
        /// <summary>
        /// Set on every WM_MOUSEMOVE and cleared by the hover timer; bound both ways to the
        /// indicator's IsHot.
        /// </summary>
        private readonly Property<bool> myIsHovered = new Property<bool>("IsHovered", false);
        /// <summary>
        /// Mirrors the indicator's Margin; GetDesiredSize subtracts its size from the limit and
        /// SetLayout deflates the layout bounds by it.
        /// </summary>
        private readonly Property<Padding> myPadding = new Property<Padding>("Padding");
        private readonly ISimpleSignal myWantsResize = new SimpleSignal("WantsResize");
        /// <summary>
        /// Mirrors Data.Value.WindowlessControl; while it is null only the background is painted,
        /// the desired size is zero and SetLayout does nothing.
        /// </summary>
        private readonly IProperty<IWindowlessControl> myWindowlessControl = new Property<IWindowlessControl>("WindowlessControl");
        private readonly JetPopupMenus myJetPopupMenus;
        private readonly WindowsMessageHookManager myWindowsMessageHookManager;
        private readonly MainWindowPopupWindowContext myMainWindowPopupWindowContext;
        /// <summary>
        /// Each firing invalidates the whole client area (see InitDataFlow).
        /// </summary>
        public readonly ISimpleSignal GottenDirty = new SimpleSignal("GottenDirty");

        public JetStatusBarIndicatorView([NotNull] JetStatusBarIndicator data, JetPopupMenus jetPopupMenus, WindowsMessageHookManager windowsMessageHookManager, MainWindowPopupWindowContext mainWindowPopupWindowContext)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            Data.Value = data;

            myJetPopupMenus = jetPopupMenus;
            myWindowsMessageHookManager = windowsMessageHookManager;
            myMainWindowPopupWindowContext = mainWindowPopupWindowContext;
            // Rooted in the eternal lifetime, so it ends only through Dispose, which
            // OnHandleChange also calls once the handle becomes zero.
            myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance, "JetStatusBarIndicatorView", null);
            // Detaches this object from the native window if it is still attached;
            // NativeWindow.ReleaseHandle does not destroy the window itself.
            myLifetimeDefinition.Lifetime.AddAction(() =>
                {
                    if (Handle != IntPtr.Zero)
                        ReleaseHandle();
                });

            // The timer and its Tick subscription share the view's lifetime, so both stop when the
            // view is disposed.
            myTimerHover = new Timer(myLifetimeDefinition.Lifetime, TimeSpan.FromSeconds(0.3));
            myTimerHover.Tick.Advise(myLifetimeDefinition.Lifetime, OnTimerHoverTick);

            // Must come after the timer is created, because InitDataFlow flows myIsHovered into
            // myTimerHover.IsEnabled.
            InitDataFlow(myLifetimeDefinition.Lifetime);
        }

        public Rectangle Bounds
        {
            // GetClientRect returns client coordinates, so the getter's X and Y are zero, while
            // the setter takes a position in the parent's coordinates.
            get { return User32Dll.Helpers.GetClientRect(Handle); }
            set
            {
                if (!Rects.IsNormalized(value))
                    throw new ArgumentException("The rectangle must be normalized.");
                if (JetStatusBarShim.OptionTrace)
                    Logger.LogMessage("[VSSB.JSBI] Moving to {0}.", value);
                // Moves and sizes the window without changing z-order or activating it;
                // FrameChanged makes the non-client area get recalculated.
                Win32Declarations.SetWindowPos(Handle, IntPtr.Zero, value.X, value.Y, value.Width, value.Height,
                                  SetWindowPosFlags.NoZOrder | SetWindowPosFlags.NoActivate | SetWindowPosFlags.NoOwnerZOrder | SetWindowPosFlags.FrameChanged);
            }
        }

        public IProperty<JetStatusBarIndicator> Data
        {
            get { return myData; }
        }

        public bool Visible
        {
            // Reports false while no handle exists instead of querying a zero handle.
            get { return Handle != IntPtr.Zero && User32Dll.Helpers.IsWindowVisible(Handle); }
            set
            {
                // NoSize and NoMove make the zero coordinates ignored, so only the show state
                // changes.
                Win32Declarations.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                                  SetWindowPosFlags.NoSize | SetWindowPosFlags.NoMove | SetWindowPosFlags.NoZOrder | SetWindowPosFlags.NoActivate | SetWindowPosFlags.NoOwnerZOrder | SetWindowPosFlags.FrameChanged |
                                  (value ? SetWindowPosFlags.ShowWindow : SetWindowPosFlags.HideWindow));
            }
        }

        /// <exception cref = "InvalidOperationException"><para>Thrown if the parent window handle does not represent a valid window.</para>
        /// </exception>
        public void CreateControl(IWin32Window parent, Rectangle bounds)
        {
            if (parent == null)
                throw new ArgumentNullException("parent");

            IntPtr parentHandle = parent.Handle;
            if (!User32Dll.Helpers.IsWindow(parentHandle))
                throw new InvalidOperationException("The parent window handle does not represent a valid window.");

            // DBLCLKS is what lets the double-click messages reach WndProc, HREDRAW and VREDRAW
            // repaint on resize, and WS_VISIBLE is set only when bounds are given.
            var createParams = new CreateParams
                {
                    Caption = "JetStatusBarIndicator",
                    ClassName = null,
                    ClassStyle = (int)(CS.HREDRAW | CS.VREDRAW | CS.DBLCLKS | CS.OWNDC),
                    ExStyle = (int)WindowExStyles.WS_EX_NOPARENTNOTIFY,
                    Parent = parentHandle,
                    Style = (int)(WindowStyles.WS_CHILD | (bounds.IsEmpty ? 0 : WindowStyles.WS_VISIBLE))
                };
            // With empty bounds the window keeps the zero position and size of CreateParams and
            // stays hidden until Bounds and Visible are set.
            if (!bounds.IsEmpty)
            {
                createParams.X = bounds.Left;
                createParams.Y = bounds.Top;
                createParams.Width = bounds.Width;
                createParams.Height = bounds.Height;
            }

            // Attaches this NativeWindow to the new window, after which messages arrive in
            // WndProc.
            CreateHandle(createParams);
        }

        /// <exception cref = "InvalidOperationException"><para>Thrown if the parent window handle does not represent a valid window.</para>
        /// </exception>
        public void CreateControl(IWin32Window parent)
        {
            // Creates the window hidden and sized zero; see the empty-bounds case above.
            CreateControl(parent, Rectangle.Empty);
        }

        protected void OnButtonDblClk(ref Message m, MouseButtons button)
        {
            // LParam packs the cursor position in client coordinates; the click count passed is 1
            // even for a double click.
            var lParam = (Point)(POINT)m.LParam;
            Data.Value.DoubleClick.Fire(new MouseEventArgs(button, 1, lParam.X, lParam.Y, 0));
        }

        protected void OnButtonUp(ref Message m, MouseButtons button)
        {
            // Fires Click only while this window holds the capture taken on button down in
            // WndProc, so a release that lost capture in the meantime fires nothing; capture is
            // released before handlers run.
            if (Win32Declarations.GetCapture() == Handle)
            {
                Win32Declarations.ReleaseCapture();

                var lParam = (Point)(POINT)m.LParam;
                Data.Value.Click.Fire(new MouseEventArgs(button, 1, lParam.X, lParam.Y, 0));
            }
        }

        protected void OnContextMenu(ref Message m)
        {
            // Handlers get a callback; invoking it with FBeforeShow builds and shows a menu under
            // a new lifetime nested in the view's lifetime, so disposing the view also ends menus
            // still open.
            Data.Value.ContextMenu.Fire(new JetStatusBarIndicator.ContextMenuEventArgs((FBeforeShow) =>
                {
                    if (FBeforeShow == null)
                    throw new ArgumentNullException("FBeforeShow");
                    Lifetimes.Define(myLifetimeDefinition.Lifetime, "JetStatusBarIndicatorView.ContextMenu", (definition, lifetime) =>
                        {
                            var menu = myJetPopupMenus.Create();
                            // Docks the menu to this indicator window, trying the four corner
                            // anchorings in the listed order, offset by the negated X of
                            // JetPopupMenu.CaptionLocation.
                            menu.PopupWindowContext = myMainWindowPopupWindowContext.Create(lifetime).OverrideLayouter(lifetime,
                                                                                                                       lifeLay => new DockingLayouter(lifeLay, new WindowAnchoringRect(lifeLay, new Win32Window(Handle),
                                                                                                                                                                                       myWindowsMessageHookManager),
                                                                                                                                                      new[]
                                                                                                                                                          {
                                                                                                                                                              new Anchoring2D(Anchoring.NearInside, Anchoring.NearInside),
                                                                                                                                                              new Anchoring2D(Anchoring.FarInside, Anchoring.NearInside),
                                                                                                                                                              new Anchoring2D(Anchoring.NearInside, Anchoring.FarInside),
                                                                                                                                                              new Anchoring2D(Anchoring.FarInside, Anchoring.FarInside)
                                                                                                                                                          },
                                                                                                                                                      -JetPopupMenu.CaptionLocation.X));
                            menu.KeyboardAcceleration.Value = KeyboardAccelerationFlags.Mnemonics;

                            var windowlessControl = myWindowlessControl.Value;
                            // When a control exists and has a non-collapsed area, a snapshot of it
                            // becomes the menu caption.
                            if (windowlessControl != null && !windowlessControl.Bounds.IsCollapsed())
                            {
                                var image = new Bitmap(windowlessControl.Bounds.Width, windowlessControl.Bounds.Height);
                                using (var g = Graphics.FromImage(image).SetHighQuality())
                                {
                                    // Shifts drawing so the control's top-left lands at the bitmap
                                    // origin; a control at (4,2) sized 20x16 fills the whole 20x16
                                    // bitmap.
                                    g.TranslateTransform(-windowlessControl.Bounds.Left, -windowlessControl.Bounds.Top);
                                    windowlessControl.Paint(g);
                                }
                                // The bitmap is disposed together with the menu's lifetime.
                                lifetime.AddDispose(image);
                                menu.Caption.Value = WindowlessControl.Create(image);
                            }

                            // Runs the handler's hook after the caption is set and before the menu
                            // is shown, so it can add items or change the caption.
                            FBeforeShow(lifetime, menu);

                            menu.Show(JetPopupMenu.ShowWhen.NoItemsBannerIfNoItems, definition);
                        });
                }));
        }

        protected void OnPaint()
        {
            // Skips painting a collapsed window; WndProc still passes WM_PAINT on to base
            // processing afterwards.
            if (Bounds.IsCollapsed())
                return;

            using (IGraphicsContainer gc = GraphicsContainer.FromPainting(Handle))
            {
                /* Prepare for painting in double buffering mode to prevent flicker. */
                if (myWindowlessControl.Value == null)
                    PaintBackground(gc.Graphics);
                else
                    gc.Graphics.RenderBuffered(Bounds, (g) =>
                        {
                            PaintBackground(g);
                            myWindowlessControl.Value.Paint(g);
                        });
            }
        }

        private void InitDataFlow(Lifetime lifetime)
        {
            /* WindowlessControl: Data => (Property) => All. */
            PropertyBinding.CreateCascading(lifetime, Data, from => from.WindowlessControl, null, myWindowlessControl, DataFlowDirection.ForwardOnly);
            // Swapping the control in or out causes both a redraw and a resize request.
            myWindowlessControl.Change.FlowInto(lifetime, GottenDirty);
            myWindowlessControl.Change.FlowInto(lifetime, WantsResize);
            // The current control's own GottenDirty and WantsResize feed this view's signals, and
            // the binding moves along when the control is replaced.
            PropertyBinding.CreateCascading(lifetime, myWindowlessControl, from => from.GottenDirty.Property, null, GottenDirty.Property, DataFlowDirection.ForwardOnly);
            PropertyBinding.CreateCascading(lifetime, myWindowlessControl, from => from.WantsResize.Property, null, WantsResize.Property, DataFlowDirection.ForwardOnly);

            /* Padding: Data => (Property) => LayoutAndPaintIfDirty. */
            PropertyBinding.CreateCascading(lifetime, Data, from => from.Margin, null, myPadding, DataFlowDirection.ForwardOnly);
            myPadding.Change.FlowInto(lifetime, WantsResize);
            myPadding.Change.FlowInto(lifetime, GottenDirty);

            /* IsHot: Data <=> (Property) <=> Layout. */
            PropertyBinding.CreateCascading(lifetime, Data, arg =>
                                                   arg.IsHot, null, myIsHovered,
                                                   DataFlowDirection.TwoWays);
            /* IsHot: State => TimeContext. */
            myIsHovered.FlowInto(lifetime, myTimerHover.IsEnabled);
            /* Request redraw. */
            GottenDirty.Advise(lifetime, (() => User32Dll.Helpers.InvalidateRect(Handle, null, false)));
        }

        private void OnTimerHoverTick()
        {
            // Compares screen coordinates on both sides; a missing handle also clears hover.
            if (Handle == IntPtr.Zero || !Win32Declarations.GetWindowRect(Handle).Contains(User32Dll.Helpers.GetCursorInfo()))
                myIsHovered.Value = false;
        }

        private unsafe void PaintBackground([NotNull] Graphics g)
        {
            if (g == null)
                throw new ArgumentNullException("g");
            try
            {
                // parentBounds falls back to the window's own client rectangle when there is no
                // parent or either call below fails.
                Rectangle parentBounds = Bounds;
                Rectangle bounds = Bounds;

                var hWnd = (void*)(IntPtr)Handle;
                var hWndParent = User32Dll.GetParent(hWnd);
                if (hWndParent != (void*)IntPtr.Zero)
                {
                    var rect = new RECT();
                    /* The indicator window always <strong>exists</strong> in some window surface. */
                    if (User32Dll.GetWindowRect(hWndParent, &rect) != 0 && User32Dll.MapWindowPoints(null, hWnd, (POINT*)&rect, 2) != 0)
                        parentBounds = (Rectangle)rect;
                }
                // Paints the background using the parent's extent as well as the window's own
                // bounds.
                ControlPaint.PaintStatusBarBackground(Handle, g, parentBounds, bounds);
            }
            catch (Exception exc)
            {
                // Failures are logged and not thrown, so painting never raises out of WM_PAINT.
                Logger.LogException(exc);
            }
        }

        protected override void OnHandleChange()
        {
            base.OnHandleChange();

            // Losing the handle disposes the view; the lifetime's cleanup then sees a zero Handle
            // and skips ReleaseHandle.
            if (Handle == IntPtr.Zero)
                Dispose();
        }

        protected override void WndProc(ref Message m)
        {
            try
            {
                // Handled messages fall through to base.WndProc unless a case returns; every
                // exception is logged so none reaches the message loop.
                switch ((WindowsMessages)m.Msg)
                {
                    case WindowsMessages.WM_PAINT:
                        OnPaint();
                        break;

                    case WindowsMessages.WM_LBUTTONDOWN:
                    case WindowsMessages.WM_MBUTTONDOWN:
                    case WindowsMessages.WM_RBUTTONDOWN:
                        // Capturing on any button down routes the matching button-up here even if
                        // the cursor has left, which OnButtonUp requires.
                        Win32Declarations.SetCapture(Handle);
                        break;

                    case WindowsMessages.WM_LBUTTONUP:
                        OnButtonUp(ref m, MouseButtons.Left);
                        break;
                    case WindowsMessages.WM_RBUTTONUP:
                        OnButtonUp(ref m, MouseButtons.Right);
                        break;
                    case WindowsMessages.WM_MBUTTONUP:
                        OnButtonUp(ref m, MouseButtons.Middle);
                        break;

                    case WindowsMessages.WM_LBUTTONDBLCLK:
                        OnButtonDblClk(ref m, MouseButtons.Left);
                        break;
                    case WindowsMessages.WM_RBUTTONDBLCLK:
                        OnButtonDblClk(ref m, MouseButtons.Right);
                        break;
                    case WindowsMessages.WM_MBUTTONDBLCLK:
                        OnButtonDblClk(ref m, MouseButtons.Middle);
                        break;

                    case WindowsMessages.WM_CONTEXTMENU:
                        OnContextMenu(ref m);
                        break;

                    case WindowsMessages.WM_SETCURSOR:
                        // The cursor comes from the indicator's data on every WM_SETCURSOR, and
                        // base processing is skipped so the class cursor does not replace it.
                        Win32Declarations.SetCursor(Data.Value.Cursor.Value.Handle);
                        m.Result = new IntPtr(1);
                        return;

                    case WindowsMessages.WM_MOUSEMOVE:
                        // Every mouse move re-marks the window hovered and thereby restarts hover
                        // polling.
                        myIsHovered.Value = true;
                        break;

                    case WindowsMessages.WM_ERASEBKGND:
                        /* Return nonzero if it erases the background;
                         * a return value of zero means it will not be erased, and
                         * the application should do it when responding to WM_PAINT. */
                        m.Result = new IntPtr(1);
                        return;
                }

                base.WndProc(ref m);
            }
            catch (Exception exc)
            {
                Logger.LogException(exc);
            }
        }

        public Size GetDesiredSize(IGraphicsContainer gc, Size limit)
        {
            if (!limit.IsNormalized())
                throw new ArgumentException("The limit must be normalized.", "limit");
            var windowlessControl = myWindowlessControl.Value;
            if (windowlessControl == null)
                return default(Size);
            // Padding.Size totals both sides; a 100x22 limit with 2 on every side leaves 96x18 for
            // the control, and a 40x16 answer comes back as 44x20.
            Size consumableSize = limit - myPadding.Value.Size;
            // If the padding uses up the whole limit, the indicator asks for no space.
            if (consumableSize.IsCollapsed())
                return default(Size);
            Size consumedSize = windowlessControl.GetDesiredSize(gc, consumableSize);
            // A control that exceeds the limit is only logged here; the final Rects.Constrain
            // against the limit bounds the result.
            if (!consumedSize.IsConstrained(consumableSize))
                Logger.LogException(new LoggerException("The indicator windowless control does not respect the size limit.", null, 0));
            return Rects.Constrain(consumedSize + myPadding.Value.Size, limit);
        }

        public void SetLayout(LayoutResult layout)
        {
            var wnd = Handle;
            // Layout is a no-op before the window exists or while no control is set.
            if (wnd == IntPtr.Zero)
                return;
            var windowlessControl = myWindowlessControl.Value;
            if (windowlessControl == null)
                return;
            var margin = myPadding.Value;
            // The control may use only the layout bounds shrunk by the margin.
            Rectangle allowedBounds = layout.Bounds.Deflate(margin);
            Rectangle consumedBounds;
            using (IGraphicsContainer gc = GraphicsContainer.FromGetDc(wnd))
            {
                Size consumedSize = windowlessControl.GetDesiredSize(gc, allowedBounds.Size);
                if (!consumedSize.IsConstrained(allowedBounds.Size))
                {
                    Logger.LogException(new LoggerException("The indicator windowless control does not respect the size limit.", null, 0));
                    // Unlike GetDesiredSize, an oversized answer is clamped before use, so the
                    // control never gets bounds larger than allowed.
                    consumedSize = Rects.Constrain(consumedSize, allowedBounds.Size);
                }
                // The consumed size is centered within the allowed area and cropped to it.
                consumedBounds = consumedSize.AlignCenterAndCrop(allowedBounds);
                windowlessControl.SetBounds(gc, consumedBounds);
            }
            // The control learns both the allowed area and the bounds it actually got, together
            // with the anchoring and disposition of the outer layout.
            windowlessControl.SetLayout(new LayoutResult(allowedBounds, consumedBounds, layout.AnchoringRect, layout.Disposition));
        }

        public bool AutoActivate { get; set; }

        public ISimpleSignal WantsResize
        {
            get { return myWantsResize; }
        }

        public void Dispose()
        {
            // Termination releases the window handle and stops the timer, the bindings and any
            // open context-menu lifetimes.
            myLifetimeDefinition.Terminate();
        }

        #region Implementation of ITooltipProvider

        public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
        {
            // Points outside the client rectangle get no tooltip.
            if (!Bounds.Contains(point))
                return null;
            var tooltipProvider = Data.Value.TooltipProvider;
            if (tooltipProvider == null)
                return null;
            var tooltipInfo = tooltipProvider.GetTooltip(lifetime, point);
            if (tooltipInfo == null)
                return null;
            // The returned tool area must contain the requested point; otherwise the provider is
            // reported in the log and no tooltip is shown.
            if (!tooltipInfo.HitTestToolArea(point.ToAvalonPoint96()))
            {
                Logger.LogError(string.Format("The tool area {2} described by the {0} tool info must include the point {1} for which the info was requested.",
                                              tooltipProvider.GetType().FullName, point, tooltipInfo is TooltipInfo ? ((TooltipInfo)tooltipInfo).ToolArea.ToString() : "[no data]"));
                return null;
            }
            var jetTooltipInfo = tooltipInfo as TooltipInfo;
            // Only when the provider left the layouter unset does it get a default, which docks
            // the tooltip above or below this window with an offset of 5.
            if (jetTooltipInfo != null && jetTooltipInfo.Layouter == null)
                jetTooltipInfo.Layouter = new DockingLayouter(lifetime, new WindowAnchoringRect(lifetime, this, myWindowsMessageHookManager),
                                                              Anchoring2D.AnchorTopOrBottom, 5);

            return tooltipInfo;
        }

        #endregion
    }
}
