/*
 * Draws and runs the title strip of a popup menu. It has a first line with the caption, the
 * toolbar and an optional hosted extension control, and a second line with a quick-search icon and
 * a borderless text box. Sizing has two phases: GetDesiredSize measures both lines bottom-up,
 * while OnLayout runs LayoutTopDown, which splits the client area between the lines and records
 * the resulting rectangles in myRects. Paint then draws from those rectangles and moves the child
 * controls into them. The quick-search state lives in the menu document: edit box text is pushed
 * into InputString, IsActive switches the second line on and off, and IsPending/IsValid recolor
 * the text. Anything that changes the measured size fires WantsResize, and keyboard, mouse and
 * tooltip input is mostly routed to the toolbar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.CommonControls;
using JetBrains.UI.Icons;
using JetBrains.UI.Options.Helpers;
using JetBrains.UI.Resources;
using JetBrains.UI.Theming;
using JetBrains.UI.Tooltips;
using JetBrains.Util;

namespace JetBrains.UI.PopupMenu.Impl
{
    public class JetPopupMenuTitleView : SafePanel, IConstrainableControl, ITooltipProvider, JetPopupMenuView.ISubpart
    {
        /// <summary>
        /// Spacing constants shared by the measuring (LayoutBottomUp*) and placing (LayoutTopDown*)
        /// passes, so both passes agree on sizes.
        /// </summary>
        public static class Dim
        {
            public static readonly Size CaptionPadding = new Size(1, 1);
            public static readonly Size EditboxTextPadding = new Size(3, 3);
            public static readonly Size InterlineGap = new Size(2, 2);
            public static readonly Size ItemsGap = new Size(2, 2);
            public static readonly Size Margin = new Size(2, 2);
            public static readonly Size QuickSearchEditBoxMin = new Size(300, 12);
            /// <summary>
            /// Summed from the item view's margin, selection-border and icon-margin widths, so the
            /// search icon gets the same horizontal offset as those three parts of an item row.
            /// </summary>
            public static readonly Size QuickSearchIconPadding = new Size(JetPopupMenuItemView.Dim.Margin.Width + JetPopupMenuItemView.Dim.SelectionBorder.Width + JetPopupMenuItemView.Dim.IconMargin.Width, 0);
            /// <summary>
            /// Margin is subtracted because LayoutTopDown already deflates the whole area by Margin
            /// before the second line is placed; Math.Max keeps the result at zero or above.
            /// </summary>
            public static readonly Size QuickSearchIconPaddingLeftInSecondLine = new Size(Math.Max(QuickSearchIconPadding.Width - Margin.Width, 0), 0);
            /// <summary>
            /// The label margin is added and EditboxTextPadding subtracted because the edit box
            /// rectangle already carries that padding on its left side; clamped to zero.
            /// </summary>
            public static readonly Size QuickSearchIconPaddingRightInSecondLine = new Size(Math.Max(QuickSearchIconPadding.Width + JetPopupMenuItemView.Dim.LabelMargin.Width - EditboxTextPadding.Width, 0), 0);
            public static readonly Padding EditboxBorderThickness = new Padding(1);
        }

        /// <summary>
        /// Output of LayoutTopDown, rebuilt on every pass, with all rectangles relative to Bounds.
        /// A field that a pass does not set stays empty, and Paint skips every collapsed rectangle.
        /// </summary>
        public class LayoutRects
        {
            public Rectangle Bounds;
            public Rectangle Caption;
            public Rectangle ExtensionControl;
            public Rectangle QuickSearchEditboxNoBorder;
            public Rectangle QuickSearchEditboxWithBorder;
            public Rectangle QuickSearchIcon;
            public Rectangle Toolbar;
        }

        /// <summary>
        /// UpdateQuickSearchState maps Document.QuickSearch.IsActive onto these two states.
        /// </summary>
        protected enum QuickSearchEditboxStates
        {
            Hidden,
            ShownInTitle
        }

        /// <summary>
        /// Real child TextBox with no border of its own; Paint draws its frame and background
        /// around the QuickSearchEditboxNoBorder rectangle.
        /// </summary>
        [NotNull]
        protected readonly TextBox myEditboxQuickSearch = new TextBox();

        [NotNull]
        protected static readonly IconId myIconQuickSearch = CommonThemedIcons.QuickSearch.Id;

        /// <summary>
        /// While true, changes of IsPending and IsValid recolor the edit box text. When it turns
        /// false, the nested lifetime ends those subscriptions.
        /// </summary>
        public readonly Property<bool> IsEditboxChangingColor = new Property<bool>("IsEditboxChangingColor", true);

        /// <summary>
        /// Optional hosted control placed on the first line; it is only changed through
        /// ExtensionControl so its event handlers stay paired.
        /// </summary>
        protected System.Windows.Forms.Control myControlExtension;

        [NotNull]
        protected readonly JetPopupMenuView myMenuView;

        private readonly ISimpleSignal myWantsResize = new SimpleSignal("WantsResize");

        private readonly ITheming myTheming;

        /// <summary>
        /// Null until the first LayoutTopDown with a non-collapsed size; Paint throws if it is
        /// still null.
        /// </summary>
        protected LayoutRects myRects;
        /// <summary>
        /// Point.Empty means no mouse move has been recorded yet. OnMouseMove uses this to swallow
        /// the first move instead of forwarding it to the toolbar.
        /// </summary>
        protected Point myMouseLocation = Point.Empty;
        protected QuickSearchEditboxStates myStateQuickSearch;

        [NotNull]
        protected JetPopupMenuToolbarView myToolbar;

        public JetPopupMenuTitleView(Lifetime lifetime, [NotNull] JetPopupMenuView menuview, ITheming theming)
        {
            if (menuview == null)
                throw new ArgumentNullException("menuview");
            myMenuView = menuview;
            myTheming = theming;

            // Document is read through MenuView, so myMenuView must be assigned above before any
            // of these subscriptions are made.
            Document.QuickSearch.IsActive.Change.Advise_NoAcknowledgement(lifetime, UpdateQuickSearchState);
            IsEditboxChangingColor.WhenTrue(lifetime,
                lifetimeIsChanging => // is changing
                {
                    Document.QuickSearch.IsPending.Change.Advise_NoAcknowledgement(lifetimeIsChanging, UpdateEditboxColor);
                });
            IsEditboxChangingColor.WhenTrue(lifetime,
                lifetimeIsChanging => // is changing
                {
                    Document.QuickSearch.IsValid.Change.Advise_NoAcknowledgement(lifetimeIsChanging, UpdateEditboxColor);
                });

            // Runs for each caption control the menu view holds during the lifetime. Default
            // render parameters are filled in only while they still equal RenderParams.Empty, so
            // values set elsewhere are kept.
            MenuView.Caption.ForEachValue_NotNull(lifetime, delegate(Lifetime lifeWc, IWindowlessControl wc)
            {
                IHaveRenderParams wca = wc as IHaveRenderParams;
                if (wca != null && wca.RenderParams.Value == RenderParams.Empty)
                    wca.RenderParams.Value = menuview.FillRenderParamsDefaults(new RenderParams
                    {
                        NeutralForegroundColor = menuview.Colors.Text,
                        ExpectedBackgroundColorHint = menuview.Colors.TitleRowCenter,
                    });
            });

            // Comes last because it reads Document, MenuView.Colors and the theming assigned
            // above.
            InitControls(lifetime, theming);
        }

        public JetPopupMenuDoc Document
        {
            get { return MenuView.Document; }
        }

        public System.Windows.Forms.Control ExtensionControl
        {
            get { return myControlExtension; }
            // The old control's handlers are removed before it leaves Controls, so it can no
            // longer fire resize requests. TabIndex 2 puts the new control after the edit box,
            // which has TabIndex 1.
            set
            {
                if (myControlExtension == value)
                    return;
                SuspendLayout();
                try
                {
                    if (myControlExtension != null)
                    {
                        myControlExtension.SizeChanged -= OnControlExtensionSizeChanged;
                        myControlExtension.VisibleChanged -= OnControlExtensionVisibleChanged;
                        Controls.Remove(myControlExtension);
                        myControlExtension = null;
                    }
                    if (value != null)
                    {
                        Controls.Add(value);
                        myControlExtension = value;
                        myControlExtension.SizeChanged += OnControlExtensionSizeChanged;
                        myControlExtension.VisibleChanged += OnControlExtensionVisibleChanged;
                        myControlExtension.TabIndex = 2;
                    }
                }
                finally
                {
                    // Passing false means no layout runs here; the re-measure is requested by the
                    // WantsResize fire below.
                    ResumeLayout(false);
                }
                WantsResize.Fire();
            }
        }

        public JetPopupMenuView MenuView
        {
            get { return myMenuView; }
        }

        public TextBox QuickSearchEditbox
        {
            get { return myEditboxQuickSearch; }
        }

        [NotNull]
        public JetPopupMenuToolbarView Toolbar
        {
            get { return myToolbar; }
        }

        /// <summary>
        /// Scales every item by total/sum so that together they fill exactly total, growing or
        /// shrinking. Example: total 15 and {10, 2, 18} give ratio 0.5 and {5, 1, 9}. If the sum is
        /// zero or negative, the result is all zeros.
        /// </summary>
        protected static double[] FitLength(int total, double[] items)
        {
            double[] fitted = new double[items.Length];

            double sum = 0;
            foreach (double w in items)
                sum += w;
            if (sum > 0)
            {
                var ratio = total/sum;
                for (int i = 0; i < items.Length; i++)
                    fitted[i] = items[i]*ratio;
            }

            return fitted;
        }

        protected void InitControls(Lifetime lifetime, ITheming theming)
        {
            Dock = DockStyle.Fill;
            TabStop = true;
            Text = GetType().FullName;

            // With Opaque and AllPaintingInWmPaint the background is not erased first; Paint
            // covers the whole bounds with the title gradient instead.
            SetStyle(ControlStyles.ContainerControl | ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.Selectable, false);

            myToolbar = new JetPopupMenuToolbarView(lifetime, MenuView, theming);
            // Invalidates only the toolbar's area rather than the whole panel.
            myToolbar.GottenDirty.Advise(lifetime, () => Invalidate(myToolbar.Bounds));

            myEditboxQuickSearch.Visible = Document.QuickSearch.IsActive.Value;
            myEditboxQuickSearch.Text = Document.QuickSearch.InputString.Value;
            // Subscribes now and unsubscribes when the lifetime ends. Because this comes after the
            // Text assignment above, the initial text is not echoed back into InputString.
            lifetime.AddBracket(() => myEditboxQuickSearch.TextChanged += OnEditboxQuickSearchTextChanged, () => myEditboxQuickSearch.TextChanged -= OnEditboxQuickSearchTextChanged);
            myEditboxQuickSearch.TabStop = true;
            myEditboxQuickSearch.TabIndex = 1;
            myEditboxQuickSearch.BackColor = MenuView.Colors.EditboxBackground;
            myEditboxQuickSearch.ForeColor = MenuView.Colors.EditboxText;
            myEditboxQuickSearch.BorderStyle = BorderStyle.None;
            myEditboxQuickSearch.Font = theming.MenuFont.Value;
            // The handle is created before the box is added, and the box is parked above the
            // visible area at minus its own height until Paint moves it into the laid-out
            // rectangle.
            myEditboxQuickSearch.CreateControl();
            myEditboxQuickSearch.Location = new Point(0, -myEditboxQuickSearch.Height);
            Controls.Add(myEditboxQuickSearch);
            if (Document.QuickSearch.IsActive.Value)
                myEditboxQuickSearch.Focus();
            // myStateQuickSearch starts as Hidden, so this call returns early unless quick search
            // is already active.
            UpdateQuickSearchState();

            SimpleSignal sigGottenDirty = new SimpleSignal("GottenDirty");
            sigGottenDirty.Advise(lifetime, () => Invalidate());
            // Whichever caption is current, its WantsResize signal is forwarded to this view's
            // WantsResize, and its GottenDirty signal to a full invalidate through sigGottenDirty.
            PropertyBinding.CreateCascading(lifetime, MenuView.Caption, arg => arg.WantsResize.Property, null, WantsResize.Property, DataFlowDirection.FromSourceToTarget);
            PropertyBinding.CreateCascading(lifetime, MenuView.Caption, arg => arg.GottenDirty.Property, null, sigGottenDirty.Property, DataFlowDirection.FromSourceToTarget);

            // On lifetime end, clearing ExtensionControl unhooks the size and visibility handlers
            // and removes the control.
            lifetime.AddAction(() => ExtensionControl = null);
        }

        /// <summary>
        /// Stacks the two line sizes with the interline gap and then adds Margin twice, so 2 by 2
        /// margins add 4 to each dimension. If both lines are collapsed it returns Empty and the
        /// title takes no space at all.
        /// </summary>
        protected Size LayoutBottomUp(IGraphicsContainer gc, Size sizeLimit)
        {
            Size szLine1 = LayoutBottomUp_FirstLine(gc, sizeLimit);
            Size szLine2 = LayoutBottomUp_SecondLine(gc, sizeLimit);
            if (szLine1.IsCollapsed() && szLine2.IsCollapsed())
                return Size.Empty;
            else
            {
                Size sum;
                sum = Rects.StackVertically(Dim.InterlineGap.Height, szLine1, szLine2);
                return sum + Dim.Margin + Dim.Margin;
            }
        }

        protected Size LayoutBottomUp_FirstLine(IGraphicsContainer gc, Size sizeLimit)
        {
            // While quick search is active, and not in always-active mode, the first line is
            // dropped so that only the search line shows.
            if (Document.QuickSearch.IsActive.Value && !Document.QuickSearch.IsAlwaysActive.Value)
                return Size.Empty;

            Size sizeCaption = MenuView.Caption.Value == null ? default(Size) : MenuView.Caption.Value.GetDesiredSize(gc, Rects.MaxSize);
            Size szCaption = sizeCaption + Dim.CaptionPadding + Dim.CaptionPadding;
            Size szToolbar = myToolbar.GetDesiredSize(gc, sizeLimit);
            Size szExtension = myControlExtension != null && myControlExtension.Visible ? myControlExtension.GetPreferredSize(Rects.MaxSize) : Size.Empty;

            var szItems = new List<Size>(3);
            // Caption padding is only counted for a caption with non-empty area; the toolbar and
            // extension sizes are always passed on, even when empty.
            if (!sizeCaption.IsEmptyArea())
                szItems.Add(szCaption);
            szItems.Add(szToolbar);
            szItems.Add(szExtension);
            return Rects.StackHorizontally(szItems, Dim.ItemsGap.Width);
        }

        /// <summary>
        /// Width is left padding + icon + right padding + 300 + 3 + 3 of text padding. Height is
        /// the larger of the icon height and max(edit box height, 12) + 6.
        /// </summary>
        protected Size LayoutBottomUp_SecondLine(IGraphicsContainer gc, Size sizeLimit)
        {
            if (myStateQuickSearch != QuickSearchEditboxStates.ShownInTitle)
                return Size.Empty;

            if (myIconQuickSearch == null)
                throw new InvalidOperationException("The QuickSearch icon must be loaded.");
            Size szQuickSearchIcon = Rects.Max(myTheming.Icons[myIconQuickSearch].MeasureGdip(RasterizationResolution.DeviceIndependent96dpi), JetPopupMenuItemView.Dim.IconMinSize);
            Size szQuickSearchEditboxBounds = Rects.Size(Dim.QuickSearchEditBoxMin.Width, Math.Max(myEditboxQuickSearch.Height, Dim.QuickSearchEditBoxMin.Height));
            Size szQuickSearchEditboxWithBorders = szQuickSearchEditboxBounds + Dim.EditboxTextPadding + Dim.EditboxTextPadding;
            return Rects.Size(Dim.QuickSearchIconPaddingLeftInSecondLine.Width + szQuickSearchIcon.Width + Dim.QuickSearchIconPaddingRightInSecondLine.Width + szQuickSearchEditboxWithBorders.Width, Math.Max(szQuickSearchIcon.Height, szQuickSearchEditboxWithBorders.Height));
        }

        /// <summary>
        /// The size must be normalized. A collapsed size returns before myRects is replaced, so the
        /// previous rectangles stay in effect.
        /// </summary>
        protected void LayoutTopDown(IGraphicsContainer gc, Size sizeAvail)
        {
            if (!sizeAvail.IsNormalized())
                throw new InvalidOperationException("The layout-top-down size {0} must be normalized.".FormatEx(sizeAvail));
            if (sizeAvail.IsCollapsed())
                return;
            myRects = new LayoutRects {Bounds = new Rectangle(Point.Empty, sizeAvail)};

            Size szLine1 = LayoutBottomUp_FirstLine(gc, sizeAvail);
            Size szLine2 = LayoutBottomUp_SecondLine(gc, sizeAvail);

            // True when the menu is anchored at the bottom. Then the caption line is placed on top
            // and the search line below it; otherwise the order is reversed and the search line
            // sits at the top.
            var verticalDisposition = MenuView.Disposition.Vertical == Anchoring.Bottom;

            // Fit to available space.
            var rc = new Rectangle(Point.Empty, sizeAvail);
            rc = rc.Deflate(Dim.Margin);
            // The gap is counted only when both lines have size; otherwise the single line gets
            // the whole height.
            int interlineGap = !szLine1.IsCollapsed() && !szLine2.IsCollapsed() ? Dim.InterlineGap.Height : 0;
            // Line heights are scaled to fill the deflated height. Example: an available height of
            // 48 minus 2 + 2 margin leaves 44. Lines of 18 and 22 with a gap of 2 sum to 42,
            // giving about 18.86, 2.10 and 23.05.
            double[] fitHs = FitLength(rc.Height, verticalDisposition ?
                new double[] {szLine1.Height, interlineGap, szLine2.Height} :
                new double[] {szLine2.Height, interlineGap, szLine1.Height});
            double top = rc.Top;
            // Each edge is rounded separately. Continuing the example, the first rectangle is y 2,
            // height 19, and the second starts at round(22.95) = 23 with height 23, so rounding
            // can shift a line by a pixel.
            var rcLine1 = new Rectangle(new Point(rc.Left, (int) Math.Round(top)), new Size(rc.Width, (int) Math.Round(fitHs[0])));
            top += fitHs[0] + fitHs[1];
            var rcLine2 = new Rectangle(new Point(rc.Left, (int) Math.Round(top)), new Size(rc.Width, (int) Math.Round(fitHs[2])));

            LayoutTopDown_FirstLine(gc, verticalDisposition ? rcLine1 : rcLine2);
            LayoutTopDown_SecondLine(gc, verticalDisposition ? rcLine2 : rcLine1);
        }

        /// <summary>
        /// Docks from the right: toolbar at the far right, a gap, the extension control, another
        /// gap, and the caption filling what is left. A gap is docked only after a part that has
        /// width.
        /// </summary>
        protected void LayoutTopDown_FirstLine(IGraphicsContainer gc, Rectangle rectAvail)
        {
            if (!rectAvail.Size.IsNormalized())
                throw new InvalidOperationException("The layout-top-down size {0} must be normalized.".FormatEx(rectAvail.Size));
            if (rectAvail.Size.IsCollapsed())
                return;

            // Measure.
            Size sizeCaption = MenuView.Caption.Value == null ? default(Size) : MenuView.Caption.Value.GetDesiredSize(gc, Rects.MaxSize);
            Size szToolbar = myToolbar.GetDesiredSize(gc, rectAvail.Size);
            Size szExtension = myControlExtension != null && myControlExtension.Visible ? myControlExtension.GetPreferredSize(Rects.MaxSize) : Size.Empty;

            // Split and align.
            Rectangle rcToolbar = Rects.Dock(ref rectAvail, DockStyle.Right, szToolbar.Width);
            if (!rcToolbar.IsCollapsed())
                Rects.Dock(ref rectAvail, DockStyle.Right, Dim.ItemsGap.Width);
            Rectangle rcExtension = Rects.Dock(ref rectAvail, DockStyle.Right, szExtension.Width);
            if (!rcExtension.IsCollapsed())
                Rects.Dock(ref rectAvail, DockStyle.Right, Dim.ItemsGap.Width);
            Rectangle rcCaption = Rects.Dock(ref rectAvail, DockStyle.Fill, 0);
            // The caption is narrowed by its padding on both sides and takes its own desired
            // height, centered in and cropped to its slot.
            myRects.Caption = new Size(rcCaption.Width - Dim.CaptionPadding.Width*2, sizeCaption.Height).AlignCenterAndCrop(rcCaption);
            // The caption is given its bounds here directly, which is why SetLayout has nothing to
            // do.
            if (MenuView.Caption.Value != null)
                MenuView.Caption.Value.SetBounds(gc, myRects.Caption);
            myRects.Toolbar = szToolbar.AlignCenterAndCrop(rcToolbar);
            // Only recorded here; Paint moves the real extension control into this rectangle.
            myRects.ExtensionControl = szExtension.AlignCenterAndCrop(rcExtension);

            if (!myRects.Toolbar.IsCollapsed())
                myToolbar.SetBounds(gc, myRects.Toolbar);
        }

        /// <summary>
        /// Docks the icon wrapper on the left and gives the edit box all remaining width.
        /// </summary>
        protected void LayoutTopDown_SecondLine(IGraphicsContainer gc, Rectangle rectAvail)
        {
            if (!rectAvail.Size.IsNormalized())
                throw new InvalidOperationException("The layout-top-down size {0} must be normalized.".FormatEx(rectAvail.Size));
            if (rectAvail.Size.IsCollapsed())
                return;

            // Measure.
            Size szQuickSearchIcon = Rects.Max(myTheming.Icons[myIconQuickSearch].MeasureGdip(RasterizationResolution.DeviceIndependent96dpi), JetPopupMenuItemView.Dim.IconMinSize);
            Size szQuickSearchEditboxBounds = Rects.Size(Math.Min(Dim.QuickSearchEditBoxMin.Width, myEditboxQuickSearch.Width), Math.Max(myEditboxQuickSearch.Height, Dim.QuickSearchEditBoxMin.Height));
            Size szQuickSearchEditboxWithBorders = szQuickSearchEditboxBounds + Dim.EditboxTextPadding + Dim.EditboxTextPadding;

            // Split and align.
            Size szQuickSearchIconWrapper = Dim.QuickSearchIconPaddingLeftInSecondLine + szQuickSearchIcon + Dim.QuickSearchIconPaddingRightInSecondLine;
            Rectangle rcQuickSearchIconWrapper = Rects.Dock(ref rectAvail, DockStyle.Left, szQuickSearchIconWrapper);
            // Trims both paddings off the wrapper so the icon is centered in the inner part only.
            Rects.Dock(ref rcQuickSearchIconWrapper, DockStyle.Left, Dim.QuickSearchIconPaddingLeftInSecondLine);
            Rects.Dock(ref rcQuickSearchIconWrapper, DockStyle.Right, Dim.QuickSearchIconPaddingRightInSecondLine);
            myRects.QuickSearchIcon = szQuickSearchIcon.AlignCenterAndCrop(rcQuickSearchIconWrapper);
            Rectangle rcQuickSearchEditboxWithBorder = Rects.Dock(ref rectAvail, DockStyle.Fill, 0);
            // The edit box is stretched to the full remaining width; of the measured size above,
            // only the height is kept.
            szQuickSearchEditboxWithBorders.Width = rcQuickSearchEditboxWithBorder.Width;
            myRects.QuickSearchEditboxWithBorder = szQuickSearchEditboxWithBorders.AlignCenterAndCrop(rcQuickSearchEditboxWithBorder);
            // The TextBox itself goes into this inner rectangle. Paint draws the border and
            // background in the padding ring between the two rectangles.
            myRects.QuickSearchEditboxNoBorder = myRects.QuickSearchEditboxWithBorder.Deflate(Dim.EditboxTextPadding);
        }

        protected void OnControlExtensionSizeChanged(object sender, EventArgs e)
        {
            WantsResize.Fire();
        }

        protected void OnControlExtensionVisibleChanged(object sender, EventArgs e)
        {
            WantsResize.Fire();
        }

        /// <summary>
        /// Copies the typed text into the document, but not while this view or the box is disposed
        /// or hidden. Exceptions are logged rather than thrown out of the event handler.
        /// </summary>
        protected void OnEditboxQuickSearchTextChanged(object sender, EventArgs e)
        {
            try
            {
                if (IsDisposed || !Visible || myEditboxQuickSearch.IsDisposed)
                    return;
                Document.QuickSearch.InputString.Value = myEditboxQuickSearch.Text;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Drawing order: title gradient over the full bounds, then caption, icon and edit box
        /// frame with the origin moved to Bounds, then the toolbar. After drawing, the child
        /// controls are moved into their laid-out rectangles.
        /// </summary>
        protected void Paint(Graphics g)
        {
            if (myRects == null)
                throw new InvalidOperationException("The layout rects are expected to be non-Null.");
            if (JetPopupMenu.OptionTrace)
                Logger.LogMessage("[JetPopupMenuTitleView] Painting in {0}.", Bounds);

            JetPopupMenuView.ColorSet c = Colors;
            if (!myRects.Bounds.IsCollapsed())
            {
                JetPopupMenuView.ColorSet.FillRectangles(g, c.TitleRowTop, c.TitleRowCenter, c.TitleRowBottom, Orientation.Vertical, myRects.Bounds);
                using (g.PushOrigin(myRects.Bounds.Location))
                {
                    if (!myRects.Caption.IsCollapsed() && MenuView.Caption.Value != null)
                        MenuView.Caption.Value.Paint(g);
                    if (!myRects.QuickSearchIcon.IsCollapsed())
                        myTheming.Icons[myIconQuickSearch].PaintGdip(g, myRects.QuickSearchIcon, RasterizationResolution.DeviceIndependent96dpi);
                    if (!myRects.QuickSearchEditboxWithBorder.IsCollapsed())
                    {
                        var rc = myRects.QuickSearchEditboxWithBorder;
                        // Each Dock call cuts a strip of border thickness off one side of rc and
                        // returns it, leaving rc as the inner rectangle, which is then filled with
                        // the edit box background.
                        JetPopupMenuView.ColorSet.FillRectangles(g, MenuView.Colors.EditboxBorder,
                            Rects.Dock(ref rc, DockStyle.Left, Dim.EditboxBorderThickness.Left),
                            Rects.Dock(ref rc, DockStyle.Top, Dim.EditboxBorderThickness.Top),
                            Rects.Dock(ref rc, DockStyle.Right, Dim.EditboxBorderThickness.Right),
                            Rects.Dock(ref rc, DockStyle.Bottom, Dim.EditboxBorderThickness.Bottom));
                        JetPopupMenuView.ColorSet.FillRectangles(g, MenuView.Colors.EditboxBackground, rc);
                    }
                }
                if (!myRects.Toolbar.IsCollapsed())
                    myToolbar.Paint(g);
                // Layout rectangles are relative to Bounds, while child controls need client
                // coordinates. LayoutTopDown places Bounds at the origin, so this offset is zero
                // as laid out here.
                Rectangle rcExtension = Rects.Offset(myRects.ExtensionControl, myRects.Bounds.Location);
                if (!myRects.ExtensionControl.IsCollapsed() && myControlExtension != null
                    && myControlExtension.Bounds != rcExtension)
                    myControlExtension.Bounds = rcExtension;
                Rectangle rcQuickSearchEditbox = Rects.Offset(myRects.QuickSearchEditboxNoBorder, myRects.Bounds.Location);
                if (!rcQuickSearchEditbox.IsCollapsed() && myEditboxQuickSearch.Bounds != rcQuickSearchEditbox)
                    myEditboxQuickSearch.Bounds = rcQuickSearchEditbox;

                // Visibility of the edit box follows the state only at paint time, and the box
                // takes focus whenever it becomes visible.
                if (myEditboxQuickSearch.Visible != (myStateQuickSearch != QuickSearchEditboxStates.Hidden))
                {
                    myEditboxQuickSearch.Visible = myStateQuickSearch != QuickSearchEditboxStates.Hidden;
                    if (myEditboxQuickSearch.Visible)
                        myEditboxQuickSearch.Focus();
                }
            }
        }

        /// <summary>
        /// Pending wins over validity: pending text is highlighted, otherwise valid text is normal
        /// and invalid text uses the error color.
        /// </summary>
        protected void UpdateEditboxColor()
        {
            myEditboxQuickSearch.ForeColor = Document.QuickSearch.IsPending.Value
                ? MenuView.Colors.EditboxHighlightedText
                : Document.QuickSearch.IsValid.Value
                    ? MenuView.Colors.EditboxText
                    : MenuView.Colors.EditboxErrorText;
        }

        /// <summary>
        /// Does nothing when the state is unchanged. Otherwise it copies the document text into the
        /// box, which raises TextChanged and may write the same value back, then relays out and
        /// requests a resize.
        /// </summary>
        protected void UpdateQuickSearchState()
        {
            QuickSearchEditboxStates stateQuickSearchEditbox = Document.QuickSearch.IsActive.Value ? QuickSearchEditboxStates.ShownInTitle : QuickSearchEditboxStates.Hidden;
            if (stateQuickSearchEditbox == myStateQuickSearch)
                return;

            myStateQuickSearch = stateQuickSearchEditbox;
            myEditboxQuickSearch.Text = Document.QuickSearch.InputString.Value;
            PerformLayout();
            WantsResize.Fire();
        }

        internal JetPopupMenuView.ColorSet Colors
        {
            get { return MenuView.Colors; }
        }

        /// <summary>
        /// Lays out against the current client size; failures are logged so that a layout error
        /// does not escape the message loop.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            try
            {
                using (IGraphicsContainer gc = GraphicsContainer.FromControl(this))
                    LayoutTopDown(gc, ClientRectangle.Size);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Capturing on a left or right press means the matching mouse-up reaches this control even
        /// if the pointer left it.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            try
            {
                if ((e.Button & (MouseButtons.Left | MouseButtons.Right)) != 0)
                    Capture = true;

                base.OnMouseDown(e);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            try
            {
                myToolbar.OnMouseLeave(e);
                base.OnMouseLeave(e);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            try
            {
                // A repeated position is ignored, but base handling still runs. The first move
                // only records the position and returns without reaching the toolbar or the base
                // handler.
                if (e.Location != myMouseLocation)
                {
                    Point pt = myMouseLocation;
                    myMouseLocation = e.Location;
                    if (pt == Point.Empty)
                        return;
                    myToolbar.OnMouseMove(e);
                }

                base.OnMouseMove(e);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            try
            {
                // The toolbar item runs only when this control holds the capture from a left or
                // right press.
                if (Capture && (e.Button & (MouseButtons.Left | MouseButtons.Right)) != 0)
                {
                    Capture = false;
                    myToolbar.ExecuteSelectedItem();
                }

                base.OnMouseUp(e);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                // Renders Paint into an off-screen buffer before it reaches the screen.
                Interop.Helpers.RenderBuffered(e.Graphics, ClientRectangle, Paint, false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        protected override void WndProc(ref Message m)
        {
            try
            {
                // GETOBJECT is offered to the automation registry first, and falls through to base
                // handling if the registry does not handle it.
                switch ((WindowsMessages) (uint) m.Msg)
                {
                    case WindowsMessages.GETOBJECT:
                        if (AutomationProvidersRegistry.TryHandleWindowsMessage(this, ref m))
                            return;
                        break;
                    case WindowsMessages.GETDLGCODE:
                        // Returned without calling base, so the panel receives keys the dialog
                        // manager would otherwise take for navigation.
                        m.Result = new IntPtr(4); // DLGC_WANTALLKEYS
                        return;
                }
                base.WndProc(ref m);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        #region ICommonControl

        /// <summary>
        /// Measures bottom-up and then limits the result to the given limit.
        /// </summary>
        public Size GetDesiredSize(IGraphicsContainer gc, Size limit)
        {
            return LayoutBottomUp(gc, limit).Constrain(limit);
        }

        public void SetLayout(LayoutResult layout)
        {
            // Do nothing because we apply bounds directly onto sub-components in LayoutTopDown_* methods.
        }

        #endregion

        #region JetPopupMenuView.ISubpart

        /// <summary>
        /// Always reports false; assignments are ignored.
        /// </summary>
        public bool AutoActivate
        {
            get { return false; }
            set { /* Do nothing. */ }
        }

        public ISimpleSignal WantsResize
        {
            get { return myWantsResize; }
        }

        /// <summary>
        /// Claims Space and Delete with any modifiers (matched by KeyCode), and Home and End only
        /// without modifiers (matched by KeyData). This holds only while the edit box is visible or
        /// the extension control has focus.
        /// </summary>
        public bool OnKeyDownHighPriority(KeyEventArgs args)
        {
            return (args.KeyCode == Keys.Space || args.KeyCode == Keys.Delete || args.KeyData == Keys.Home || args.KeyData == Keys.End) && (myEditboxQuickSearch.Visible || (myControlExtension != null && myControlExtension.Focused));
        }

        public bool OnKeyDownLowPriority(KeyEventArgs args)
        {
            if (args.KeyCode == Keys.Return || args.KeyCode == Keys.Space)
                return myToolbar.ExecuteSelectedItem();
            if (args.KeyCode == Keys.Escape && Document.QuickSearch.IsActive.Value)
            {
                Document.QuickSearch.IsActive.Value = false;
                // Reads the property again after the assignment; the key counts as handled only if
                // quick search now reads as inactive.
                args.Handled |= !Document.QuickSearch.IsActive.Value;
                return !Document.QuickSearch.IsActive.Value;
            }
            if (args.KeyData == (Keys.Control | Keys.I) && !Document.QuickSearch.IsActive.Value)
            {
                Document.QuickSearch.IsActive.Value = true;
                args.Handled = true;
                return true;
            }

            myToolbar.OnKeyDown(args);
            if (args.Handled)
                return true;

            return false;
        }

        /// <summary>
        /// With quick search off and mnemonics mode set, a typed letter or digit starts quick
        /// search. The character is then sent as a CHAR message into the edit box, and because of
        /// SelectAll it replaces any old text.
        /// </summary>
        public bool OnKeyPressLowPriority(KeyPressEventArgs args)
        {
            if (!Document.QuickSearch.IsActive.Value && Document.KeyboardAcceleration.Value == KeyboardAccelerationFlags.Mnemonics
                && args.KeyChar != 0x1B && char.IsLetterOrDigit(args.KeyChar))
            {
                Document.QuickSearch.IsActive.Value = true;
                myEditboxQuickSearch.Visible = true;
                myEditboxQuickSearch.Focus();
                myEditboxQuickSearch.SelectAll();
                User32Dll.Helpers.SendMessageW(myEditboxQuickSearch.Handle, WindowsMessages.CHAR, (IntPtr) args.KeyChar, IntPtr.Zero);
                args.Handled = true;
                return true;
            }

            // Not handled here since no window message is sent to us.
            return false;
        }

        #endregion ISubpart

        #region ITooltipProvider

        /// <summary>
        /// Tooltips come from the toolbar alone; points outside it get whatever the toolbar
        /// returns.
        /// </summary>
        public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
        {
            return myToolbar.GetTooltip(lifetime, point);
        }

        #endregion ITooltipProvider
    }
}
