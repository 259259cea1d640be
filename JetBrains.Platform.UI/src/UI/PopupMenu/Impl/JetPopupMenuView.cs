/*
 * Renders a borderless, topmost pop-up menu form that hosts a title subpart and a main item
 * subpart and paints the frame between them. ColorSet turns the current color theme into the
 * brushes' colors and provides gradient fill helpers. The size is worked out bottom-up from the
 * subparts' desired sizes (GetDesiredSize). Placement is worked out top-down in OnLayout, which
 * positions the subparts by the title disposition set through SetLayout and records border,
 * background and opaque rectangles in LayoutRects. Those rectangles then drive painting, the
 * shadow adjustment and the window region. Keys are routed to the subparts in a fixed priority
 * order, and a resize request from either subpart is forwarded into WantsResize, which triggers a
 * new layout.
 */
namespace JetBrains.UI.PopupMenu.Impl
{
    #region Using directives

    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using GraphicsContainer = JetBrains.UI.GraphicsContainer;
    using System.Windows.Forms;
    using JetBrains.Annotations;
    using JetBrains.Application.Settings;
    using JetBrains.CommonControls;
    using JetBrains.DataFlow;
    using JetBrains.Interop.WinApi;
    using JetBrains.UI.Application;
    using JetBrains.UI.CommonControls;
    using JetBrains.UI.Components.Theming;
    using JetBrains.UI.Options.Helpers;
    using JetBrains.UI.RichText;
    using JetBrains.UI.Theming;
    using JetBrains.UI.Tooltips;
    using JetBrains.Util;
    using JetBrains.Util.Colors;

    #endregion

    public class JetPopupMenuView : Form, IConstrainableControl
    {
        /// <summary>
        /// Holds every color the menu and its subparts draw with, computed once per instance from
        /// the theme manager, plus static helpers that fill rectangles with solid or multi-stop
        /// gradients.
        /// </summary>
        public class ColorSet
        {
            #region .ctor

            /// <summary>
            /// Needs a screen graphics container because Blend asks the device for the blended
            /// color. After the theme colors are assigned, the translucency of the selection fill
            /// is recorded and the opacity of all other colors is checked.
            /// </summary>
            public ColorSet([NotNull] ITheming thememan)
            {
                if (thememan == null) throw new ArgumentNullException("thememan");

                using (var defaultgc = GraphicsContainer.FromScreen())
                {
                    Text = SystemColors.WindowText;
                    Border = SystemColors.ControlDark;
                    EditboxBorder = Border;
                    Separator = SystemColors.ControlDark;
                    Background = Blend(SystemColors.Window, SystemColors.Control, WindowToMenuBack, defaultgc.Graphics);
                    EditboxBackground = SystemColors.Window;
                    IconColumnLeft = Background;
                    IconColumnRight = Blend(SystemColors.Window, SystemColors.Control, WindowToGradientHigh, defaultgc.Graphics);
                    IconColumnMiddle = Blend(IconColumnLeft, IconColumnRight, 0.5, defaultgc.Graphics);
                    TitleRowTop = IconColumnLeft;
                    TitleRowBottom = IconColumnRight;
                    TitleRowCenter = IconColumnMiddle;
                    var selectionFill = Blend(SystemColors.Window, SystemColors.Highlight, WindowToSelectionBody, defaultgc.Graphics);
                    SelectionFillTop = selectionFill;
                    SelectionFillCenterTop = selectionFill;
                    SelectionFillCenterBottom = selectionFill;
                    SelectionFillBottom = selectionFill;
                    SelectionBorder = SystemColors.Highlight;
                    var checkedFill = Blend(selectionFill, SelectionBorder, SelectionToChecked, defaultgc.Graphics);
                    CheckedAndSelectedFillTop = checkedFill;
                    CheckedAndSelectedFillCenter = checkedFill;
                    CheckedAndSelectedFillBottom = checkedFill;

                    DisabledText = SystemColors.GrayText;
                    SelectedText = Text;
                    EditboxText = SystemColors.WindowText;
                    EditboxHighlightedText = ColorManagement.Mix(SystemColors.WindowText, SystemColors.HotTrack, 0.333);
                    EditboxErrorText = Color.Red;
                    ScrollArrowEnabled = SystemColors.WindowText;
                    ScrollArrowDisabled = SystemColors.GrayText;

                    // Theme colors taken from the current color theme.
                    var t = thememan.GetCurrentColorTheme();
                    Border = t.GetGDIColor(ThemeColor.ContextMenuBorder);
                    EditboxBorder = t.GetGDIColor(ThemeColor.ToolbarComboBoxBorder);
                    Separator = t.GetGDIColor(ThemeColor.ContextMenuSeparator);
                    Background = Blend(
                        t.GetGDIColor(ThemeColor.ContextMenuBackgroundGradientBegin),
                        t.GetGDIColor(ThemeColor.ContextMenuBackgroundGradientEnd),
                        0.5,
                        defaultgc.Graphics);
                    EditboxBackground = t.GetGDIColor(ThemeColor.ToolbarComboBoxBackground);
                    Text = t.GetGDIColor(ThemeColor.ContextMenuForeground);
                    IconColumnLeft = t.GetGDIColor(ThemeColor.ContextMenuIconBackgroundGradientBegin);
                    IconColumnMiddle = t.GetGDIColor(ThemeColor.ContextMenuIconBackgroundGradientMiddle);
                    IconColumnRight = t.GetGDIColor(ThemeColor.ContextMenuIconBackgroundGradientEnd);

                    TitleRowTop = t.GetGDIColor(ThemeColor.ToolbarBackgroundGradientBegin);
                    TitleRowCenter = t.GetGDIColor(ThemeColor.ToolbarBackgroundGradientMiddle);
                    TitleRowBottom = t.GetGDIColor(ThemeColor.ToolbarBackgroundGradientEnd);

                    SelectionFillTop = t.GetGDIColor(ThemeColor.ContextMenuItemMouseOverBackgroundGradientBegin);
                    SelectionFillCenterTop = t.GetGDIColor(ThemeColor.ContextMenuItemMouseOverBackgroundGradientMiddle1);
                    SelectionFillCenterBottom = t.GetGDIColor(ThemeColor.ContextMenuItemMouseOverBackgroundGradientMiddle2);
                    SelectionFillBottom = t.GetGDIColor(ThemeColor.ContextMenuItemMouseOverBackgroundGradientEnd);
                    SelectionBorder = t.GetGDIColor(ThemeColor.ContextMenuItemMouseOverBorder);
                    CheckedAndSelectedFillTop = t.GetGDIColor(ThemeColor.ContextMenuItemPressedBackgroundGradientBegin);
                    CheckedAndSelectedFillCenter = t.GetGDIColor(ThemeColor.ContextMenuItemPressedBackgroundGradientMiddle);
                    CheckedAndSelectedFillBottom = t.GetGDIColor(ThemeColor.ContextMenuItemPressedBackgroundGradientEnd);

                    DisabledText = t.GetGDIColor(ThemeColor.ContextMenuForegroundInactive);
                    SelectedText = t.GetGDIColor(ThemeColor.ContextMenuForegroundMouseOver);
                    // The three edit box text colors are each passed through
                    // GetContastedForeground against EditboxBackground, so their readability
                    // depends on the final edit box background read just above.
                    EditboxText = ColorManagement.GetContastedForeground(EditboxBackground, t.GetGDIColor(ThemeColor.ToolbarComboBoxForeground), 0.45, 0.02, 0.66);
                    EditboxHighlightedText = ColorManagement.GetContastedForeground(EditboxBackground, t.GetGDIColor(ThemeColor.Highlight), 0.45, 0.02, 0.66);
                    EditboxErrorText = ColorManagement.GetContastedForeground(EditboxBackground, Color.Red, 0.45, 0.02, 0.66);
                    ScrollArrowEnabled = t.GetGDIColor(ThemeColor.ContextMenuForeground);
                    ScrollArrowDisabled = DisabledText;

                    // True when any of the four selection fill stops is even partly transparent.
                    // It is set once here because the field is readonly.
                    SelectionFillHasAlpha = SelectionFillTop.A < 255 || SelectionFillCenterTop.A < 255 || SelectionFillCenterBottom.A < 255 || SelectionFillBottom.A < 255;

                    // Runs after all assignments, so it checks the final theme-derived values.
                    AssertIsOpaque();
                }
            }

            #endregion

            /// <summary>
            /// Only logs an error for each color whose alpha is not 255; it never throws, so a
            /// translucent theme color still gets used. The four selection fill stops are not
            /// checked here; their translucency is reported through SelectionFillHasAlpha instead.
            /// </summary>
            private void AssertIsOpaque()
            {
                if (Text.A != 255) Logger.LogError("Text color {0} is not completely opaque.", Text);
                if (Background.A != 255) Logger.LogError("Background color {0} is not completely opaque.", Background);
                if (EditboxBackground.A != 255) Logger.LogError("EditboxBackground color {0} is not completely opaque.", EditboxBackground);
                if (Border.A != 255) Logger.LogError("Border color {0} is not completely opaque.", Border);
                if (EditboxBorder.A != 255) Logger.LogError("EditboxBorder color {0} is not completely opaque.", EditboxBorder);
                if (DisabledText.A != 255) Logger.LogError("DisabledText color {0} is not completely opaque.", DisabledText);
                if (SelectedText.A != 255) Logger.LogError("SelectedText color {0} is not completely opaque.", SelectedText);
                if (EditboxText.A != 255) Logger.LogError("EditboxText color {0} is not completely opaque.", EditboxText);
                if (EditboxHighlightedText.A != 255) Logger.LogError("EditboxHighlightedText color {0} is not completely opaque.", EditboxHighlightedText);
                if (EditboxErrorText.A != 255) Logger.LogError("EditboxErrorText color {0} is not completely opaque.", EditboxErrorText);
                if (IconColumnLeft.A != 255) Logger.LogError("IconColumnLeft color {0} is not completely opaque.", IconColumnLeft);
                if (IconColumnRight.A != 255) Logger.LogError("IconColumnRight color {0} is not completely opaque.", IconColumnRight);
                if (IconColumnMiddle.A != 255) Logger.LogError("IconColumnMiddle color {0} is not completely opaque.", IconColumnMiddle);
                if (ScrollArrowDisabled.A != 255) Logger.LogError("ScrollArrowDisabled color {0} is not completely opaque.", ScrollArrowDisabled);
                if (ScrollArrowEnabled.A != 255) Logger.LogError("ScrollArrowEnabled color {0} is not completely opaque.", ScrollArrowEnabled);
                if (SelectionBorder.A != 255) Logger.LogError("SelectionBorder color {0} is not completely opaque.", SelectionBorder);
                if (Separator.A != 255) Logger.LogError("Separator color {0} is not completely opaque.", Separator);
                if (TitleRowBottom.A != 255) Logger.LogError("TitleRowBottom color {0} is not completely opaque.", TitleRowBottom);
                if (TitleRowTop.A != 255) Logger.LogError("TitleRowTop color {0} is not completely opaque.", TitleRowTop);
                if (CheckedAndSelectedFillTop.A != 255) Logger.LogError("CheckedAndSelectedFillTop color {0} is not completely opaque.", CheckedAndSelectedFillTop);
                if (CheckedAndSelectedFillCenter.A != 255) Logger.LogError("CheckedAndSelectedFillCenter color {0} is not completely opaque.", CheckedAndSelectedFillCenter);
                if (CheckedAndSelectedFillBottom.A != 255) Logger.LogError("CheckedAndSelectedFillBottom color {0} is not completely opaque.", CheckedAndSelectedFillBottom);
                if (TitleRowCenter.A != 255) Logger.LogError("TitleRowCenter color {0} is not completely opaque.", TitleRowCenter);
            }

            #region Color blending helpers

            /// <summary>
            /// Converts the 0..1 factor to a 0..255 weight by truncation, for example 0.856 becomes
            /// 218 and 0.7 becomes 178, and lets the graphics device produce the blended color.
            /// Factors outside 0..1 give weights outside that range.
            /// </summary>
            public static Color Blend(Color a, Color b, double factor, Graphics g)
            {
                if (g == null) throw new ArgumentNullException("g");
                return VsSpecialColorTable.GetAlphaBlendedColor(g, a, b, (int)(factor * 255));
            }

            /// <summary>
            /// Solid fill. It logs and returns, without throwing, on an empty array or an empty
            /// color. Collapsed rectangles are skipped: if all are collapsed nothing is drawn; if
            /// none are, one batch FillRectangles call is made; otherwise each non-collapsed
            /// rectangle is filled on its own.
            /// </summary>
            public static void FillRectangles([NotNull] Graphics g, Color a, [NotNull] params Rectangle[] rectangles)
            {
                if (g == null) throw new ArgumentNullException("g");
                if (rectangles == null) throw new ArgumentNullException("rectangles");

                if (rectangles.Length == 0)
                {
                    Logger.LogException(new ArgumentOutOfRangeException("rectangles", rectangles.Length, "Rectangles expected."));
                    return;
                }

                if (a.IsEmpty)
                {
                    Logger.LogException(new ArgumentOutOfRangeException("a", a, "Unexpected empty color."));
                    return;
                }

                // Count of collapsed rectangles, used to choose between the batch path and the
                // per-rectangle path.
                var emptynumber = 0;
                for (var i = 0; i < rectangles.Length; i++)
                    if (rectangles[i].IsCollapsed())
                        emptynumber++;

                if (emptynumber == rectangles.Length)
                    return;

                // GetNearestColor maps the color to the nearest one the device can show, which
                // matters on low color depth displays.
                using (var brush = new SolidBrush(g.GetNearestColor(a)))
                {
                    if (emptynumber == 0)
                    {
                        g.FillRectangles(brush, rectangles);
                    }
                    else
                    {
                        for (var i2 = 0; i2 < rectangles.Length; i2++)
                            if (!rectangles[i2].IsCollapsed())
                                g.FillRectangle(brush, rectangles[i2]);
                    }
                }
            }

            /// <param name="a">The color of the first rectangle.</param>
            /// <param name="b">The color of the last rectangle.</param>
            /// <param name="orientation">The order of the rectangles.</param>
            /// <param name="rectangles">The rectangles.</param>
            /// <exception cref="ArgumentNullException"/>
            /// <exception cref="ArgumentOutOfRangeException"/>
            public static void FillRectangles([NotNull] Graphics g, Color a, Color b, Orientation orientation, [NotNull] params Rectangle[] rectangles)
            {
                #region Parameters validation

                // Null arguments throw, but an empty array or an empty color only logs and
                // returns, matching the solid overload.
                if (g == null)
                    throw new ArgumentNullException("g");

                if (rectangles == null)
                    throw new ArgumentNullException("rectangles");

                if (rectangles.Length == 0)
                {
                    Logger.LogException(new ArgumentOutOfRangeException("rectangles", rectangles.Length, "Rectangles expected."));
                    return;
                }

                if (a.IsEmpty)
                {
                    Logger.LogException(new ArgumentOutOfRangeException("a", a, "Unexpected empty color."));
                    return;
                }

                if (b.IsEmpty)
                {
                    Logger.LogException(new ArgumentOutOfRangeException("b", b, "Unexpected empty color."));
                    return;
                }

                #endregion

                // Equal end colors need no gradient, so this falls back to the cheaper solid fill.
                if (a == b)
                {
                    FillRectangles(g, a, rectangles);
                    return;
                }

                // Testing whether all rectangles are aligned along the gradient.
                int? width = rectangles[0].Width;
                int? height = rectangles[0].Height;
                int? left = rectangles[0].Left;
                int? top = rectangles[0].Top;

                for (var i = 1; i < rectangles.Length; i++)
                {
                    if (rectangles[i].Width != width) width = null;
                    if (rectangles[i].Height != height) height = null;
                    if (rectangles[i].Left != left) left = null;
                    if (rectangles[i].Top != top) top = null;
                }

                LinearGradientMode linearGradientMode;
                bool gradientIsAligned;

                // A horizontal gradient varies only along x, so rectangles that share left and
                // width can all use one brush laid out on the first rectangle; the vertical case
                // needs a shared top and height instead.
                switch (orientation)
                {
                    case Orientation.Horizontal:
                        linearGradientMode = LinearGradientMode.Horizontal;
                        gradientIsAligned = left.HasValue && width.HasValue;
                        break;

                    case Orientation.Vertical:
                        linearGradientMode = LinearGradientMode.Vertical;
                        gradientIsAligned = top.HasValue && height.HasValue;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException("orientation", orientation, "We bear no tolerance towards such orientations.");
                }

                // When aligned, a single batch brush is created and disposed once; otherwise this
                // stays null and a brush is made and disposed per rectangle inside the loop, so
                // exactly one of the two brushes is non-null at each fill.
                var batchBrush = gradientIsAligned ? new LinearGradientBrush(rectangles[0], a, b, linearGradientMode) : null;
                using (batchBrush)
                {
                    for (var i = 0; i < rectangles.Length; i++)
                    {
                        if (!rectangles[i].IsCollapsed())
                        {
                            using (var individualBrush = gradientIsAligned ? null : new LinearGradientBrush(rectangles[i], a, b, linearGradientMode))
                                g.FillRectangle(batchBrush ?? individualBrush, rectangles[i]);
                        }
                    }
                }
            }

            /// <param name="a">The color of the first rectangle.</param>
            /// <param name="b">The color ending the first half of the rectangles.</param>
            /// <param name="c">The color starting the second half of the rectangles.</param>
            /// <param name="d">The color of the last rectangle.</param>
            /// <param name="orientation">The order of the rectangles.</param>
            /// <param name="rectangles">The rectangles.</param>
            /// <exception cref="ArgumentNullException"/>
            /// <exception cref="ArgumentOutOfRangeException"/>
            public static void FillRectanglesThreeStopsFourColors([NotNull] Graphics g, Color a, Color b, Color c, Color d, Orientation orientation, [NotNull] params Rectangle[] rectangles)
            {
                #region Parameters validation

                // Splits every rectangle into two halves along the orientation and paints an
                // a-to-b gradient over the first half and a c-to-d gradient over the second. Empty
                // colors are not checked here but by the overloads it calls.
                if (g == null)
                    throw new ArgumentNullException("g");

                if (rectangles == null)
                    throw new ArgumentNullException("rectangles");

                if (rectangles.Length == 0)
                {
                    Logger.LogException(new ArgumentOutOfRangeException("rectangles", rectangles.Length, "Rectangles expected."));
                    return;
                }

                #endregion

                // When the two middle colors are equal the gradient is continuous, so the
                // three-color overload handles it as a->b->d.
                if (b == c)
                {
                    FillRectangles(g, a, b, d, orientation, rectangles);
                    return;
                }

                var rectangles1 = new Rectangle[rectangles.Length];
                var rectangles2 = new Rectangle[rectangles.Length];

                switch (orientation)
                {
                    case Orientation.Horizontal:
                        for (var i = 0; i < rectangles.Length; i++)
                        {
                            var r = rectangles[i];
                            // The first half gets half the size, rounded down: a width of 101
                            // gives 50 pixels. rectangles2 takes whatever Dock leaves in r, so the
                            // two halves together still cover the original rectangle.
                            rectangles1[i] = Rects.Dock(ref r, DockStyle.Left, r.Width / 2);
                            rectangles2[i] = r;
                        }

                        break;

                    case Orientation.Vertical:
                        for (var i = 0; i < rectangles.Length; i++)
                        {
                            var r = rectangles[i];
                            rectangles1[i] = Rects.Dock(ref r, DockStyle.Top, r.Height / 2);
                            rectangles2[i] = r;
                        }

                        break;

                    default:
                        throw new ArgumentOutOfRangeException("orientation", orientation, "We bear no tolerance towards such orientations.");
                }

                // The halves are painted as two independent two-color gradients, each with its own
                // alignment test.
                FillRectangles(g, a, b, orientation, rectangles1);
                FillRectangles(g, c, d, orientation, rectangles2);
            }

            /// <param name="a">The color of the first rectangle.</param>
            /// <param name="b">The middle color of the rectangles.</param>
            /// <param name="c">The color of the last rectangle.</param>
            /// <param name="orientation">The order of the rectangles.</param>
            /// <param name="rectangles">The rectangles.</param>
            /// <exception cref="ArgumentNullException"/>
            /// <exception cref="ArgumentOutOfRangeException"/>
            public static void FillRectangles([NotNull] Graphics g, Color a, Color b, Color c, Orientation orientation, [NotNull] params Rectangle[] rectangles)
            {
                #region Parameters validation

                if (g == null)
                    throw new ArgumentNullException("g");

                if (rectangles == null)
                    throw new ArgumentNullException("rectangles");

                if (rectangles.Length == 0)
                {
                    Logger.LogException(new ArgumentOutOfRangeException("rectangles", rectangles.Length, "Rectangles expected."));
                    return;
                }

                if (a.IsEmpty)
                {
                    Logger.LogException(new ArgumentOutOfRangeException("a", a, "Unexpected empty color."));
                    return;
                }

                if (b.IsEmpty)
                {
                    Logger.LogException(new ArgumentOutOfRangeException("b", b, "Unexpected empty color."));
                    return;
                }

                if (c.IsEmpty)
                {
                    Logger.LogException(new ArgumentOutOfRangeException("c", c, "Unexpected empty color."));
                    return;
                }

                #endregion

                // All three colors equal means a solid fill.
                if (a == b && b == c)
                {
                    FillRectangles(g, a, rectangles);
                    return;
                }

                // Only the red channel is compared: when b.R lies within 16 of the a/c red
                // midpoint, a straight a->c gradient is used instead. For example, a.R = 200, c.R
                // = 100 and b.R = 160 gives |150 - 160| = 10, so the two-color path is taken.
                if (Math.Abs((a.R + c.R) / 2 - b.R) < 16)
                {
                    FillRectangles(g, a, c, orientation, rectangles);
                    return;
                }

                // Testing whether all rectangles are aligned along the gradient.
                int? width = rectangles[0].Width;
                int? height = rectangles[0].Height;
                int? left = rectangles[0].Left;
                int? top = rectangles[0].Top;

                for (var i = 1; i < rectangles.Length; i++)
                {
                    if (rectangles[i].Width != width) width = null;
                    if (rectangles[i].Height != height) height = null;
                    if (rectangles[i].Left != left) left = null;
                    if (rectangles[i].Top != top) top = null;
                }

                DockStyle splitDock;
                LinearGradientMode linearGradientMode;
                bool gradientIsAligned;

                switch (orientation)
                {
                    case Orientation.Horizontal:
                        splitDock = DockStyle.Left;
                        linearGradientMode = LinearGradientMode.Horizontal;
                        gradientIsAligned = left.HasValue && width.HasValue;
                        break;

                    case Orientation.Vertical:
                        splitDock = DockStyle.Top;
                        linearGradientMode = LinearGradientMode.Vertical;
                        gradientIsAligned = top.HasValue && height.HasValue;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException("orientation", orientation, "We bear no tolerance towards such orientations.");
                }

                // The batch brushes are laid out on the two halves of the first rectangle. A half
                // that is collapsed gets no brush, because a gradient brush cannot be built on an
                // empty rectangle.
                var uniRect1 = rectangles[0];
                var batchRect1 = Rects.Dock(ref uniRect1, splitDock, (orientation == Orientation.Horizontal ? uniRect1.Width : uniRect1.Height) / 2);
                var batchRect2 = uniRect1;
                var batchBrush1 = !gradientIsAligned || batchRect1.IsCollapsed() ? null : new LinearGradientBrush(batchRect1, a, b, linearGradientMode);
                using (batchBrush1)
                {
                    var batchBrush2 = !gradientIsAligned || batchRect2.IsCollapsed() ? null : new LinearGradientBrush(batchRect2, b, c, linearGradientMode);
                    using (batchBrush2)
                    {
                        for (var i = 0; i < rectangles.Length; i++)
                        {
                            var individualRect = rectangles[i];
                            if (!individualRect.IsCollapsed())
                            {
                                // Each rectangle is split the same way as the first one, so with
                                // aligned rectangles the batch brushes line up with every half.
                                var individualRect1 = Rects.Dock(ref individualRect, splitDock, (orientation == Orientation.Horizontal ? individualRect.Width : individualRect.Height) / 2);
                                var individualRect2 = individualRect;
                                // Either half can collapse on its own, for example a height of 1
                                // leaves a zero-height first half, so each half is tested
                                // separately before filling.
                                if (!individualRect1.IsCollapsed())
                                {
                                    using (var individualBrush1 = gradientIsAligned ? null : new LinearGradientBrush(individualRect1, a, b, linearGradientMode))
                                        g.FillRectangle(batchBrush1 ?? individualBrush1, individualRect1);
                                }

                                if (!individualRect2.IsCollapsed())
                                {
                                    using (var individualBrush2 = gradientIsAligned ? null : new LinearGradientBrush(individualRect2, b, c, linearGradientMode))
                                        g.FillRectangle(batchBrush2 ?? individualBrush2, individualRect2);
                                }
                            }
                        }
                    }
                }
            }

            #endregion

            /// <summary>
            /// Blend factors used when deriving colors from system colors; as byte weights they
            /// come to 17, 218, 178 and 127.
            /// </summary>
            public static readonly double WindowToGradientHigh = 0.07;
            public static readonly double WindowToMenuBack = 0.856;
            public static readonly double WindowToSelectionBody = 7.0 / 10;
            public static readonly double SelectionToChecked = 1.0 / 2;

            // Text color
            public Color Text;

            // Colors of the container
            public Color Background;

            public Color EditboxBackground;

            public Color Border;

            public Color EditboxBorder;

            // Colors of items
            public Color SelectedText;

            public Color DisabledText;

            public Color EditboxText;

            public Color EditboxHighlightedText;

            public Color EditboxErrorText;

            public Color IconColumnLeft;

            public Color IconColumnRight;

            public Color IconColumnMiddle;

            // Colors of state
            public Color ScrollArrowDisabled;

            public Color ScrollArrowEnabled;

            public Color SelectionBorder;

            /// <summary>
            /// Tells painters whether the selection fill has to be drawn with alpha blending.
            /// </summary>
            public readonly bool SelectionFillHasAlpha;

            public Color SelectionFillTop;

            public Color SelectionFillCenterTop;

            public Color SelectionFillCenterBottom;

            public Color SelectionFillBottom;

            public Color Separator;

            public Color TitleRowBottom;

            public Color TitleRowTop;

            public Color CheckedAndSelectedFillTop;

            public Color CheckedAndSelectedFillCenter;

            public Color CheckedAndSelectedFillBottom;

            public Color TitleRowCenter;
        }

        /// <summary>
        /// Fixed frame metrics in pixels. The mainpart near and far borders are two pixels high:
        /// one border pixel plus one inner background pixel, which is MainpartNearBorder minus
        /// SimpleBorder.
        /// </summary>
        public static class Dim
        {
            /// <summary>
            /// The mainpart border is 1 pixel wide and 2 pixels high; layout subtracts SimpleBorder
            /// from it to get the 1-pixel inner background strip.
            /// </summary>
            public static readonly Size MainpartFarBorder = new Size(1, 2);
            public static readonly Size MainpartNearBorder = new Size(1, 2);
            /// <summary>
            /// Shadow size; ShadowSize returns this only when transparency and system drop shadows
            /// are both on.
            /// </summary>
            public static readonly Size Shadow = new Size(4, 4);
            public static readonly Size SimpleBorder = new Size(1, 1);
        }

        /// <summary>
        /// Keyboard hooks each subpart exposes. Each returns true when it consumed the key, which
        /// stops OnKeyDown or OnKeyPress from offering the key to anyone later in the chain.
        /// </summary>
        public interface ISubpart
        {
            bool OnKeyDownHighPriority(KeyEventArgs args);
            bool OnKeyDownLowPriority(KeyEventArgs args);
            bool OnKeyPressLowPriority(KeyPressEventArgs args);
        }

        /// <summary>
        /// Result of one top-down layout pass: the frame pieces to paint and the opaque outlines
        /// that form the window region and the shadow shape.
        /// </summary>
        public class LayoutRects
        {
            /// <summary>
            /// Frame strips around the title, around the mainpart and across the joint between
            /// them. Any strip the current layout does not produce stays Rectangle.Empty and draws
            /// nothing.
            /// </summary>
            public class BorderLayoutRects
            {
                public Rectangle JointInner;
                public Rectangle JointLeft;
                public Rectangle JointRight;
                public Rectangle MainpartFar;
                public Rectangle MainpartInnerLower;
                public Rectangle MainpartInnerUpper;
                public Rectangle MainpartLeft;
                public Rectangle MainpartNearNoTitle;
                public Rectangle MainpartRight;
                public Rectangle TitleFarNoMainpart;
                public Rectangle TitleLeft;
                public Rectangle TitleNear;
                public Rectangle TitleRight;

                /// <summary>
                /// The inner strips that take the menu background color: the one-pixel inner bands
                /// of the mainpart and the part of the joint between its side borders.
                /// </summary>
                public Rectangle[] GetBackgroundColorArea()
                {
                    var r = new[]
                    {
                        MainpartInnerUpper,
                        MainpartInnerLower,
                        JointInner
                    };

                    return r;
                }

                /// <summary>
                /// All strips that take the border color. TitleFarNoMainpart and
                /// MainpartNearNoTitle are filled only when the other subpart is hidden; otherwise
                /// the joint strips close the frame.
                /// </summary>
                public Rectangle[] GetBorderColorArea()
                {
                    var r = new[]
                    {
                        TitleNear,
                        TitleLeft,
                        TitleRight,
                        TitleFarNoMainpart,
                        MainpartLeft,
                        MainpartRight,
                        MainpartFar,
                        MainpartNearNoTitle,
                        JointLeft,
                        JointRight
                    };

                    return r;
                }
            }

            public readonly BorderLayoutRects Borders = new BorderLayoutRects();
            /// <summary>
            /// Outer outlines of the visible title, the mainpart and the joint, including their
            /// border strips.
            /// </summary>
            public readonly List<Rectangle> Opaque = new List<Rectangle>();

            /// <summary>
            /// Uses reflection to reset every public Rectangle field of the given object to
            /// Rectangle.Empty; fields of other types are left untouched.
            /// </summary>
            public static void ClearRects(object container)
            {
                var fields = container.GetType().GetFields();
                for (var iField = 0; (iField < fields.Length); iField++)
                {
                    var field = fields[iField];
                    if (field.FieldType == typeof (Rectangle))
                        field.SetValue(container, Rectangle.Empty);
                }
            }
        }

        protected internal readonly static bool myOptionEnableMovingArrows = true;
        protected internal readonly static bool myOptionHollowDisabledScrollArrows = true;
        protected internal readonly static bool OptionTransparencyAlwaysOff = false;
        protected internal readonly static bool OptionTransparencyAlwaysOn = false;

        public readonly IProperty<IWindowlessControl> Caption = new Property<IWindowlessControl>("Caption");

        public readonly IProperty<bool> CaptureMouseInitially = new Property<bool>("CaptureMouseInitially");

        /// <summary>
        /// When false, ShowWithoutActivation keeps the form from taking focus when shown.
        /// </summary>
        protected bool myAutoActivate;
        protected RenderParams myTransparentBackRenderParams;
        protected bool myDropShadowEnabled = true;
        [NotNull]
        protected readonly ColorSet myColors;
        [NotNull]
        protected readonly JetPopupMenuDoc myDocument;
        private readonly IWin32Window myOwnerwin;
        private readonly ITheming myTheming;
        [NotNull]
        protected readonly JetPopupMenuMainpartView myMainpart;
        /// <summary>
        /// Replaced with a new instance on every LayoutTopDown; it is null until the first layout,
        /// and Paint throws in that state.
        /// </summary>
        protected LayoutRects myRects;
        [NotNull]
        protected readonly List<Rectangle> myShape = new List<Rectangle>();
        protected readonly Shadoof myShadows;
        /// <summary>
        /// Which side the title sits on and how it is aligned horizontally; SetLayout rewrites it
        /// from the placement result and LayoutTopDown reads it.
        /// </summary>
        protected Anchoring2D myTitleDisposition = new Anchoring2D(Anchoring.Top, Anchoring.Left);
        [NotNull]
        protected readonly JetPopupMenuTitleView myTitle;
        /// <summary>
        /// Starts as true and is narrowed once in the constructor; it decides whether shadows are
        /// shown and whether the double buffering styles are set.
        /// </summary>
        protected readonly bool myTransparency = true;
        private readonly ISimpleSignal myWantsResize = new SimpleSignal("WantsResize");

        /// <summary>
        /// Builds colors and shadows, works out transparency, applies the form styles, then creates
        /// and adds the title and mainpart subparts, and finally wires up data flow. The menu
        /// lifetime ends when the form is disposed, and everything advised in here is bound to that
        /// lifetime.
        /// </summary>
        public JetPopupMenuView([NotNull] LifetimeDefinition lifetimeDefinition, [NotNull] JetPopupMenuDoc document, [CanBeNull] ITooltipManager tooltipman, [CanBeNull] ISettingsStore settings, [CanBeNull] IWin32Window ownerwin, [CanBeNull] WindowsMessageHookManager windowsMessageHookManager, [NotNull] ITheming theming)
        {
            if (lifetimeDefinition == null) throw new ArgumentNullException("lifetimeDefinition");
            if (document == null) throw new ArgumentNullException("document");
            if (theming == null) throw new ArgumentNullException("theming");

            myDocument = document;
            myOwnerwin = ownerwin;
            myTheming = theming;

            var mylifetime = lifetimeDefinition.Lifetime;
            // Disposing the form ends the menu lifetime, but asynchronously through the
            // dispatcher. The IsTerminated check avoids scheduling a termination for a lifetime
            // that has already ended.
            Disposed += delegate
            {
                if (mylifetime.IsTerminated)
                    return;

                // If we use Terminate() right here then an unexpected side effect is possible when some third-party event handler
                // references this form after it has been disposed.
                JetBrains.Threading.JetDispatcher.CurrentDispatcher.BeginInvoke(mylifetime, "AsyncTerminateMenuLifetime", () => lifetimeDefinition.Terminate());
            };

            // Initializing and acquiring custom dependencies
            myColors = new ColorSet(theming);
            myShadows = new Shadoof(mylifetime);

            // Transparency is turned off in terminal server sessions and on screens with 8 bits
            // per pixel or fewer. The screen is chosen from the form's location at construction
            // time.
            myTransparency = myTransparency && !SystemInformation.TerminalServerSession;
            myTransparency = myTransparency && Screen.FromPoint(Location).BitsPerPixel > 8;

            // The two static overrides are applied last, and AlwaysOn is checked after AlwaysOff,
            // so it wins when both are set.
            if (OptionTransparencyAlwaysOff)
                myTransparency = false;

            if (OptionTransparencyAlwaysOn)
                myTransparency = true;

            // Initializing own controls
            InitControls();

            // Initializing nested controls
            using (this.PushSuspendLayout())
            {
                myTitle = new JetPopupMenuTitleView(
                    mylifetime,
                    this,
                    theming);

                if (myTitle == null)
                    throw new InvalidOperationException(string.Format("The {0} subpart must implement {1}.", myTitle.GetType().FullName, typeof (ISubpart).FullName));

                myTitle.TabStop = true;
                myTitle.TabIndex = 1;

                Controls.Add(myTitle);
                // Title resize requests are forwarded in deferred form into the menu's own
                // WantsResize, which InitDataFlow connects to PerformLayout.
                myTitle.WantsResize.FlowDeferredInto(mylifetime, WantsResize);


                myMainpart = new JetPopupMenuMainpartView(
                    mylifetime,
                    this,
                    tooltipman,
                    settings,
                    windowsMessageHookManager,
                    theming);

                if (myMainpart == null)
                    throw new InvalidOperationException(string.Format("The {0} subpart must implement {1}.", myMainpart.GetType().FullName, typeof (ISubpart).FullName));

                // The mainpart is kept out of tab order, and only the title is a tab stop.
                myMainpart.TabIndex = 255;
                myMainpart.TabStop = false;

                Controls.Add(myMainpart);
                myMainpart.WantsResize.FlowDeferredInto(mylifetime, WantsResize);
            }

            // Initialization completed

            InitDataFlow(mylifetime);
            InitTrace(mylifetime);
        }

        #region Layout

        /// <summary>
        /// Sets up a borderless, manually positioned form with key preview on, so OnKeyDown and
        /// OnKeyPress see keys before the child controls do.
        /// </summary>
        protected void InitControls()
        {
            Dock = DockStyle.Fill;

            TabStop = true;

            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = true;

            Size = new Size(16, 16);
            Text = "JetPopupMenuView";
            KeyPreview = true;

            Name = "JetPopupMenu";

            // All painting (except for the shadows) is managed in OnPaint or by subparts
            // Suppress flicker if do not use the hardware-accelerated double buffering
            if (!myTransparency && !SystemInformation.TerminalServerSession)
            {
                SetStyle(ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, true);
            }

            SetStyle(ControlStyles.ContainerControl | ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint, true);
        }

        /// <summary>
        /// The layout procedure follows the bottom-up approach in contrast to OnLayout, which is top-down.
        /// </summary>
        /// <param name="sizeLimit">The desired size.</param>
        protected Size LayoutBottomUp(IGraphicsContainer gc, Size sizeLimit)
        {
            myDropShadowEnabled = SystemInformation.IsDropShadowEnabled;

            var titlesize = myTitle.GetDesiredSize(gc, sizeLimit);
            var mainpartsize = myMainpart.GetDesiredSize(gc, sizeLimit);

            Size boundsnew;
            {
                Size extra = Dim.MainpartNearBorder;
                // Title and mainpart are stacked with a 2-pixel gap, the mainpart's near border
                // height.
                boundsnew = Rects.StackVertically(extra.Height, titlesize, mainpartsize);
            }

            // Add the space for shadow, if applicable
            var bounds = boundsnew;
            // ShadowSize is (4,4) or empty, so a shadowed menu is 4 pixels larger in each
            // direction.
            bounds += ShadowSize;

            // Adding surrounding, subparts'es and joint space
            if (!titlesize.IsEmptyArea() && !mainpartsize.IsEmptyArea())
            {
                bounds.Width += Dim.SimpleBorder.Width*2; // 1 pixel at the left and 1 pixel at the right
                bounds.Height += Dim.SimpleBorder.Height; // 1 pixel for the joint

                bounds.Height += (Dim.MainpartNearBorder.Height + Dim.MainpartFarBorder.Height); // surrounding for the mainpart

                return bounds;
            }
            // Title only: one border pixel on each side, that is plus 2 in both directions on top
            // of the shadow.
            if (!titlesize.IsEmptyArea())
            {
                bounds += Dim.SimpleBorder;
                bounds += Dim.SimpleBorder;
                return bounds;
            }
            // Mainpart only: plus 2 in width for the side borders and plus 4 in height for its
            // two-pixel near and far borders.
            if (!mainpartsize.IsEmptyArea())
            {
                bounds.Width += Dim.SimpleBorder.Width*2; // 1 pixel at the left and 1 pixel at the right
                bounds.Height += (Dim.MainpartNearBorder.Height + Dim.MainpartFarBorder.Height); // surrounding for the mainpart
                return bounds;
            }

            return bounds;
        }

        /// <remarks>The layout procedure follows the top-down approach in contrast to LayoutBottomUp, which is bottom-up.</remarks>
        protected void LayoutTopDown(IGraphicsContainer gc)
        {
            myRects = new LayoutRects();
            if ((Document.CurrentItems == null) || (myTitle == null) || (myMainpart == null) || IsDisposed)
                return;

            var sizelimit1_concessions = (Size)ClientRectangle.Size - ShadowSize;
            var sizelimit1 = Rects.Constrain(sizelimit1_concessions, new Size(Int32.MaxValue, Int32.MaxValue));
            var sizelimit2 = sizelimit1;

            // Calculate both sizes and then layout them
            var mainpartsize = myMainpart.GetDesiredSize(gc, sizelimit1);
            var titlesize = myTitle.GetDesiredSize(gc, sizelimit1);

            // If transparency is supported then we can prevent shadow issues by controlling
            // how the components' boundaries are aligned. In some cases the boundaries of
            // the title's texts may even merge.
            if (!titlesize.IsEmptyArea() && !mainpartsize.IsEmptyArea())
            {
                // Widths that differ by less than the shadow width are made equal, for example 118
                // and 120 both become 120, so the two outlines line up. With no shadow the limit
                // is 0 and widths are never changed.
                if (Math.Abs(titlesize.Width - mainpartsize.Width) < ShadowSize.Width)
                {
                    titlesize.Width = mainpartsize.Width = Math.Max(titlesize.Width, mainpartsize.Width);
                }
            }

            // Set the title size
            if (!titlesize.IsEmptyArea())
            {
                // The title is clipped to the available size minus one border pixel on each side.
                myTitle.Size = Rects.Min(titlesize, sizelimit2 - Dim.SimpleBorder - Dim.SimpleBorder);
                myTitle.Visible = true;
            }
            else
                myTitle.Visible = false;

            // Set the mainpart size
            if (!mainpartsize.IsEmptyArea())
            {
                // Space for the mainpart is what is left after the side borders, its own 2+2 pixel
                // near and far borders and, when there is a title, the title height plus the
                // one-pixel joint.
                var areaForMainpart = sizelimit2;
                areaForMainpart.Width -= Dim.SimpleBorder.Width*2;
                areaForMainpart.Height -= (Dim.MainpartNearBorder.Height + Dim.MainpartFarBorder.Height);
                if (!titlesize.IsEmptyArea())
                    areaForMainpart.Height -= (Dim.SimpleBorder.Height + myTitle.Bounds.Height);

                // If the overall bounds would be negative then the mainpart must be thrown away until better times.
                var shouldthrowaway = false;
                // If the mainpart would get zero or negative size it is hidden for this pass
                // rather than given a collapsed size.
                if (Rects.IsCollapsed(Rects.Min(mainpartsize, areaForMainpart)))
                    shouldthrowaway = true;

                if (!shouldthrowaway)
                {
                    myMainpart.Size = Rects.Min(mainpartsize, areaForMainpart);
                    myMainpart.Visible = true;
                }
                else
                    myMainpart.Visible = false;
            }
            else
                myMainpart.Visible = false;

            // Subdividing areas
            // + Setups the desired size, and
            // + Positions the control in respect to the menu layout that is handled properly, including negative spaces

            // Area for the topmost sign
            var areaForTitle = new Rectangle(Point.Empty, sizelimit2);
            // With Top anchoring the title starts one pixel below the top and the remaining area
            // begins at its bottom; with Bottom anchoring the remaining area ends at its top.
            // Center is placed like Left.
            if (myTitle.Visible)
            {
                // Adjust the remainder area for the title
                switch (myTitleDisposition.Vertical)
                {
                    case Anchoring.Top:
                        myTitle.Top = areaForTitle.Top + Dim.SimpleBorder.Height;
                        areaForTitle = areaForTitle.SetTop(myTitle.Bottom);
                        break;

                    case Anchoring.Bottom:
                        myTitle.Top = areaForTitle.Bottom - Dim.SimpleBorder.Height - myTitle.Height;
                        areaForTitle = areaForTitle.SetBottom(myTitle.Top);
                        break;

                    default:
                        throw new InvalidOperationException(string.Format("Unexpected vertical title disposition {0}.", myTitleDisposition.Vertical));
                }

                switch (myTitleDisposition.Horizontal)
                {
                    case Anchoring.Left:
                    case Anchoring.Center:
                        myTitle.Left = areaForTitle.Left + Dim.SimpleBorder.Width;
                        break;

                    case Anchoring.Right:
                        myTitle.Left = areaForTitle.Right - Dim.SimpleBorder.Width - myTitle.Width;
                        break;

                    default:
                        throw new InvalidOperationException(string.Format("Unexpected horizontal title disposition {0}.", myTitleDisposition.Horizontal));
                }
            }

            if (myMainpart.Visible)
            {
                // Ditto aforesaid
                switch (myTitleDisposition.Vertical)
                {
                    case Anchoring.Top:
                        // The mainpart sits two pixels, its near border height, inside the
                        // remaining area, on the side facing the title.
                        myMainpart.Top = areaForTitle.Top + Dim.MainpartNearBorder.Height;
                        break;

                    case Anchoring.Bottom:
                        myMainpart.Top = areaForTitle.Bottom - Dim.MainpartNearBorder.Height - myMainpart.Height;
                        break;

                    default:
                        throw new InvalidOperationException(string.Format("Unexpected vertical title disposition {0}.", myTitleDisposition.Vertical));
                }

                switch (myTitleDisposition.Horizontal)
                {
                    case Anchoring.Left:
                    case Anchoring.Center:
                        myMainpart.Left = areaForTitle.Left + Dim.SimpleBorder.Width;
                        break;

                    case Anchoring.Right:
                        myMainpart.Left = areaForTitle.Right - Dim.SimpleBorder.Width - myMainpart.Width;
                        break;

                    default:
                        throw new InvalidOperationException(string.Format("Unexpected horizontal title disposition {0}.", myTitleDisposition.Horizontal));
                }
            }

            //
            // Outlining the menu borders
            //

            // Outlining the title's borders
            var title = myTitle.Bounds;
            // Attach is given title by ref, so after each call title also covers the strip just
            // attached; the outline added to Opaque therefore includes the title's frame.
            if (myTitle.Visible)
            {
                myRects.Borders.TitleLeft = Rects.Attach(ref title, DockStyle.Left, Dim.SimpleBorder);
                myRects.Borders.TitleRight = Rects.Attach(ref title, DockStyle.Right, Dim.SimpleBorder);
                // The near border is on the outer side of the title, away from the mainpart. The
                // far border is produced only when there is no mainpart, because otherwise the
                // joint takes its place.
                myRects.Borders.TitleNear = Rects.Attach(ref title, Disposition.Vertical == Anchoring.Top ? DockStyle.Top : DockStyle.Bottom, Dim.SimpleBorder);

                if (!myMainpart.Visible)
                    myRects.Borders.TitleFarNoMainpart = Rects.Attach(ref title, Disposition.Vertical == Anchoring.Top ? DockStyle.Bottom : DockStyle.Top, Dim.SimpleBorder);

                myRects.Opaque.Add(title);
            }

            // Outlining the mainpart's borders
            var mainpart = myMainpart.Bounds;
            if (myMainpart.Visible)
            {
                switch (Disposition.Vertical)
                {
                    case Anchoring.Top:
                        // The two inner strips are each one pixel high (2 minus 1) and take the
                        // background color; the one-pixel border strips go outside them.
                        myRects.Borders.MainpartInnerUpper = Rects.Attach(ref mainpart, DockStyle.Top, Dim.MainpartNearBorder - Dim.SimpleBorder);
                        myRects.Borders.MainpartInnerLower = Rects.Attach(ref mainpart, DockStyle.Bottom, Dim.MainpartFarBorder - Dim.SimpleBorder);
                        myRects.Borders.MainpartLeft = Rects.Attach(ref mainpart, DockStyle.Left, Dim.SimpleBorder);
                        myRects.Borders.MainpartRight = Rects.Attach(ref mainpart, DockStyle.Right, Dim.SimpleBorder);
                        myRects.Borders.MainpartFar = Rects.Attach(ref mainpart, DockStyle.Bottom, Dim.SimpleBorder);

                        // The mainpart gets its own outer border on the title side only when no
                        // title is shown.
                        if (!myTitle.Visible)
                            myRects.Borders.MainpartNearNoTitle = Rects.Attach(ref mainpart, DockStyle.Top, Dim.SimpleBorder);
                        break;

                    case Anchoring.Bottom:
                        // Same strips mirrored for a title below the mainpart: the far side is now
                        // on top.
                        myRects.Borders.MainpartInnerUpper = Rects.Attach(ref mainpart, DockStyle.Top, Dim.MainpartFarBorder - Dim.SimpleBorder);
                        myRects.Borders.MainpartInnerLower = Rects.Attach(ref mainpart, DockStyle.Bottom, Dim.MainpartNearBorder - Dim.SimpleBorder);
                        myRects.Borders.MainpartLeft = Rects.Attach(ref mainpart, DockStyle.Left, Dim.SimpleBorder);
                        myRects.Borders.MainpartRight = Rects.Attach(ref mainpart, DockStyle.Right, Dim.SimpleBorder);
                        myRects.Borders.MainpartFar = Rects.Attach(ref mainpart, DockStyle.Top, Dim.SimpleBorder);

                        if (!myTitle.Visible)
                            myRects.Borders.MainpartNearNoTitle = Rects.Attach(ref mainpart, DockStyle.Bottom, Dim.SimpleBorder);
                        break;

                    default:
                        throw new InvalidOperationException(string.Format("Unexpected vertical title disposition {0}.", myTitleDisposition.Vertical));
                }

                myRects.Opaque.Add(mainpart);
            }

            // The joint is the single row between the title and mainpart outlines. With Top
            // anchoring, the mainpart is placed 2 pixels below the title and its 1-pixel inner
            // strip brings its outline to 1 pixel below, so the gap must be exactly
            // SimpleBorder.Height and anything else throws.
            if (myTitle.Visible && myMainpart.Visible)
            {
                int jointtop, jointbottom;

                switch (Disposition.Vertical)
                {
                    case Anchoring.Top:
                        jointtop = title.Bottom;
                        jointbottom = mainpart.Top;
                        break;

                    case Anchoring.Bottom:
                        jointtop = mainpart.Bottom;
                        jointbottom = title.Top;
                        break;

                    default:
                        throw new InvalidOperationException(string.Format("Unexpected vertical title disposition {0}.", myTitleDisposition.Vertical));
                }

                if (jointbottom - jointtop != Dim.SimpleBorder.Height)
                    throw new InvalidOperationException(string.Format("The subparts joint is of the invalid height. Top = {0}, Bottom = {1}, between {2} and {3}.", jointtop, jointbottom, title, mainpart));

                // The side joint pieces span from the title's side border to the mainpart's side
                // border, so when the widths differ they cover the step between the two outlines;
                // JointInner fills the row between them with the background color.
                myRects.Borders.JointLeft = Rectangle.FromLTRB(Math.Min(myRects.Borders.TitleLeft.Left, myRects.Borders.MainpartLeft.Left), jointtop, Math.Max(myRects.Borders.TitleLeft.Right, myRects.Borders.MainpartLeft.Right), jointbottom);
                myRects.Borders.JointRight = Rectangle.FromLTRB(Math.Min(myRects.Borders.TitleRight.Left, myRects.Borders.MainpartRight.Left), jointtop, Math.Max(myRects.Borders.TitleRight.Right, myRects.Borders.MainpartRight.Right), jointbottom);
                myRects.Borders.JointInner = Rectangle.FromLTRB(myRects.Borders.JointLeft.Right, jointtop, myRects.Borders.JointRight.Left, jointbottom);

                var jointouter = Rects.Unite(Rects.Unite(myRects.Borders.JointLeft, myRects.Borders.JointRight), myRects.Borders.JointInner);
                myRects.Opaque.Add(jointouter);
            }

            // The shadow follows the opaque outlines only when transparency is on.
            if (myTransparency)
            {
                myShadows.Adjust(Location, myRects.Opaque);
            }

            // Updating the shape requires myRects, so it must come after every opaque rectangle
            // has been added.
            UpdateShape();
            this.Invalidate();
        }

        #endregion

        #region Painting

        #region Background services

        /// <remarks>This function handles the background painting for basically all of the menu's parts.</remarks>
        protected void Paint(Graphics g, ColorSet colors, Region rgnDirty)
        {
            #region Parameters validation
            if (myRects == null)
                throw new InvalidOperationException(string.Format("The layout rects are expected to be non-Null."));
            #endregion

            if (JetPopupMenu.OptionTrace)
                Logger.LogMessage("[JetPopupMenuMainpartView] Painting in {0}.", Bounds);

            using (Brush brush1 = new SolidBrush(g.GetNearestColor(colors.Border)))
            {
                g.FillRectangles(brush1, myRects.Borders.GetBorderColorArea());
            }

            using (Brush brush = new SolidBrush(g.GetNearestColor(colors.Background)))
            {
                g.FillRectangles(brush, myRects.Borders.GetBackgroundColorArea());
            }
        }

        /// <summary>
        /// Shadow margin reserved around the opaque area. It is empty unless transparency is on and
        /// the system drop shadow flag, last read during a bottom-up layout, is set.
        /// </summary>
        protected Size ShadowSize
        {
            get
            {
                if (!myTransparency || !myDropShadowEnabled)
                    return Size.Empty;

                return Dim.Shadow;
            }
        }

        #endregion

        /// <summary>
        /// Sets the window region to the union of the opaque outlines so that the area outside
        /// them, such as the reserved shadow margin, is not part of the window. It is skipped when
        /// the form is disposed or when the comparer reports the outlines equal to myShape.
        /// </summary>
        protected void UpdateShape()
        {
            if (IsDisposed)
                return;

            if (myRects == null)
                throw new InvalidOperationException(string.Format("Layout rects needed."));

            if (new Rects.RectsComparer().Compare(myRects.Opaque, myShape)==0)
                return;

            // Regions are OR-combined into the first one created, and each temporary region is
            // deleted in the finally block even if combining fails.
            var hrgn = IntPtr.Zero;
            foreach (var area in myRects.Opaque)
            {
                if (hrgn == IntPtr.Zero)
                    hrgn = Win32Declarations.CreateRectRgn(area.Left, area.Top, area.Right, area.Bottom);
                else
                {
                    var hrgnnew = Win32Declarations.CreateRectRgn(area.Left, area.Top, area.Right, area.Bottom);
                    try
                    {
                        Win32Declarations.CombineRgn(hrgn, hrgn, hrgnnew, CombineRgnStyles.RGN_OR);
                    }
                    finally
                    {
                        Win32Declarations.DeleteObject(hrgnnew);
                    }
                }
            }

            // After a successful SetWindowRgn the system owns the region, so hrgn is not deleted
            // here. With no opaque rectangles hrgn stays zero, which removes any window region.
            Win32Declarations.SetWindowRgn(Handle, hrgn, true);
        }

        #endregion

        #region Behavior

        #region Control state services

        #region Structural data

        internal ColorSet Colors
        {
            get { return myColors; }
        }

        #endregion
        #endregion

        #region Events

        /// <summary>
        /// Every resize request triggers PerformLayout. Selection in the title toolbar and in the
        /// mainpart are kept mutually exclusive: selecting in one clears the other to -1, and the
        /// != -1 filter keeps that clearing from bouncing back.
        /// </summary>
        private void InitDataFlow(Lifetime lifetime)
        {
            WantsResize.Advise(lifetime, PerformLayout);

            Title.Toolbar.SelectedIndex.Change
                .Advise_When(lifetime,
                    index => index != -1,
                    index => Mainpart.Document.SelectedIndex.Value = -1);

            Mainpart.Document.SelectedIndex.Change
                .Advise_When(
                    lifetime,
                    index => index != -1,
                    index => Title.Toolbar.SelectedIndex.Value = -1);
        }

        /// <summary>
        /// Only when tracing is on: logs every resize request from the mainpart, the title and the
        /// menu itself.
        /// </summary>
        private void InitTrace(Lifetime lifetime)
        {
            if (!JetPopupMenu.OptionTrace)
                return;

            myMainpart.WantsResize.Advise(lifetime, () => Logger.LogMessage("[JPMV] The mainpart wants to resize."));
            myTitle.WantsResize.Advise(lifetime, () => Logger.LogMessage("[JPMV] The title wants to resize."));
            WantsResize.Advise(lifetime, () => Logger.LogMessage("[JPMV] The menu wants to resize."));
        }

        #region Overrides

        /// <summary>
        /// Key routing order: the base handler, then the title's and the mainpart's high-priority
        /// handlers, then their low-priority handlers. A key nobody handled closes the menu if it
        /// is Escape, or Left when the owner is itself a menu view. Exceptions are logged, never
        /// propagated.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs args)
        {
            try
            {
                base.OnKeyDown(args);
                if (args.Handled)
                {
                    return;
                }

                if (myTitle.OnKeyDownHighPriority(args))
                {
                    return;
                }

                if (myMainpart.OnKeyDownHighPriority(args))
                {
                    return;
                }

                if (myTitle.OnKeyDownLowPriority(args))
                {
                    return;
                }

                if (myMainpart.OnKeyDownLowPriority(args))
                {
                    return;
                }

                if (
                    args.KeyCode == Keys.Escape ||
                    (args.KeyCode == Keys.Left && myOwnerwin is JetPopupMenuView)
                )
                {
                    Close();
                    args.Handled = true;
                    return;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// Character keys go only to the low-priority handlers, title first, after the base handler
        /// has had its chance.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs args)
        {
            try
            {
                base.OnKeyPress(args);
                if (args.Handled)
                {
                    return;
                }

                if (myTitle.OnKeyPressLowPriority(args))
                {
                    return;
                }

                if (myMainpart.OnKeyPressLowPriority(args))
                {
                    return;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }


        /// <summary>
        /// Every WinForms layout pass re-runs the top-down layout using a graphics container for
        /// this control; failures are logged so a layout error does not escape into the message
        /// loop.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            try
            {
                using (var gc = GraphicsContainer.FromControl(this))
                {
                    LayoutTopDown(gc);
                }
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }
        }


        protected override void OnLocationChanged(EventArgs e)
        {
            // The shadow gets the new position before base handlers run.
            myShadows.Location = Location;
            base.OnLocationChanged(e);
        }


        /// <summary>
        /// Paints BackColor over the client area outside the opaque outlines, for example the
        /// shadow margin, by excluding each outline from the clip, and then draws the frame via
        /// Paint. BackColor is set only when it differs, to avoid extra invalidation.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                var g = e.Graphics;

                var fuschia = Color.FromArgb(255, 0, 255);
                if (BackColor != fuschia)
                    BackColor = fuschia;

                // Before the first layout there are no outlines, so the fill is skipped; Paint
                // then throws and the exception is logged.
                if (myRects != null)
                {
                    using (g.PushState())
                    {
                        foreach (var area in myRects.Opaque)
                        {
                            g.SetClip(area, CombineMode.Exclude);
                        }

                        using (Brush brush = new SolidBrush(g.GetNearestColor(BackColor)))
                        {
                            g.FillRectangle(brush, ClientRectangle);
                        }
                    }
                }

                Paint(g, Colors, null);
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }
        }


        protected override void OnVisibleChanged(EventArgs e)
        {
            myShadows.IsVisible.Value = Visible;
            base.OnVisibleChanged(e);
        }

        /// <summary>
        /// WM_ERASEBKGND reports the background as erased so Windows does not clear it before
        /// OnPaint. WM_GETDLGCODE asks for all keys so that Tab, arrows and Escape reach OnKeyDown.
        /// WM_GETOBJECT is answered by the automation providers when they can. Any exception,
        /// including from base.WndProc, is logged and swallowed.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            try
            {
                const int DLGC_WANTALLKEYS = 0x0004;

                switch ((WindowsMessages)m.Msg)
                {
                    case WindowsMessages.WM_ERASEBKGND:
                        m.Result = new IntPtr(1);
                        return;

                    case WindowsMessages.WM_GETOBJECT:
                        if (CommonControls.AutomationProvidersRegistry.TryHandleWindowsMessage(this, ref m))
                        {
                            return;
                        }

                        break;

                    case WindowsMessages.WM_GETDLGCODE:
                        m.Result = new IntPtr(DLGC_WANTALLKEYS);
                        return;
                }

                base.WndProc(ref m);
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }
        }


        /// <summary>
        /// The window style is replaced outright with WS_POPUP, dropping any base styles. The
        /// extended styles make the window non-activating, topmost, a tool window, and stop it from
        /// sending parent notifications.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                const int WS_EX_NOACTIVATE = 0x08000000; // Do not make Active
                const int WS_POPUP = unchecked((int)0x80000000);
                const int WS_EX_TOOLWINDOW = 0x00000080; // Do not add to taskbar
                const int WS_EX_TOPMOST = 0x00000008;
                const int WS_EX_NOPARENTNOTIFY = 0x00000004;

                CreateParams createParams = base.CreateParams;
                createParams.Style = WS_POPUP;
                createParams.ExStyle = WS_EX_NOACTIVATE | WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOPARENTNOTIFY;

                return createParams;
            }
        }

        /// <summary>
        /// The menu is shown without taking activation unless AutoActivate was set.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return !myAutoActivate; }
        }

        #endregion

        #endregion

        #endregion

        #region Layout services

        /// <summary>
        /// The bottom-up size, constrained to the caller's limit.
        /// </summary>
        public Size GetDesiredSize(IGraphicsContainer gc, Size limit)
        {
            var bounds = LayoutBottomUp(gc, limit);
            return Rects.Constrain(bounds, limit);
        }

        /// <summary>
        /// Maps where the menu was placed relative to its anchor to where the title should sit.
        /// Vertically, TopOrLeft and Right put the title at the bottom and the others at the top;
        /// horizontally, TopOrLeft maps to Right and Opposite to Left. The new disposition takes
        /// effect on the next layout pass.
        /// </summary>
        public void SetLayout(LayoutResult layout)
        {
            switch (layout.Disposition.Horizontal)
            {
                case Anchoring.TopOrLeft:
                    myTitleDisposition.Horizontal = Anchoring.Right;
                    break;
                case Anchoring.Left:
                    myTitleDisposition.Horizontal = Anchoring.Left;
                    break;
                case Anchoring.Center:
                    myTitleDisposition.Horizontal = Anchoring.Center;
                    break;
                case Anchoring.Right:
                    myTitleDisposition.Horizontal = Anchoring.Right;
                    break;
                case Anchoring.Opposite:
                    myTitleDisposition.Horizontal = Anchoring.Left;
                    break;
                default:
                    throw new InvalidOperationException(string.Format("Unknown horizontal disposition {0}.", layout.Disposition.Horizontal));
            }

            switch (layout.Disposition.Vertical)
            {
                case Anchoring.TopOrLeft:
                    myTitleDisposition.Vertical = Anchoring.Bottom;
                    break;
                case Anchoring.Left:
                    myTitleDisposition.Vertical = Anchoring.Top;
                    break;
                case Anchoring.Center:
                    myTitleDisposition.Vertical = Anchoring.Top;
                    break;
                case Anchoring.Right:
                    myTitleDisposition.Vertical = Anchoring.Bottom;
                    break;
                case Anchoring.Opposite:
                    myTitleDisposition.Vertical = Anchoring.Top;
                    break;
                default:
                    throw new InvalidOperationException(string.Format("Unknown vertical disposition {0}.", layout.Disposition.Horizontal));
            }
        }

        #endregion

        public bool AutoActivate
        {
            get { return myAutoActivate; }
            set { myAutoActivate = value; }
        }

        public ISimpleSignal WantsResize
        {
            get { return myWantsResize; }
        }

        /// <summary>
        /// Created lazily on first access and cached afterwards, so the menu font is read only
        /// once; text is drawn with raw GDI on a transparent background.
        /// </summary>
        public RenderParams TransparentBackRenderParams
        {
            get
            {
                if (myTransparentBackRenderParams == null)
                {
                    myTransparentBackRenderParams = new RenderParams();
                    myTransparentBackRenderParams.Font = myTheming.MenuFont.Value;
                    myTransparentBackRenderParams.TextRenderingMethod = TextRenderingMethod.RawGdi;
                    myTransparentBackRenderParams.NeutralForegroundColor = SystemColors.ControlText;
                    myTransparentBackRenderParams.NeutralBackgroundColor = Color.Transparent;
                }
                return myTransparentBackRenderParams;
            }
        }

        public Anchoring2D Disposition
        {
            get { return myTitleDisposition; }
        }

        public JetPopupMenuDoc Document
        {
            get { return myDocument; }
        }

        public JetPopupMenuMainpartView Mainpart
        {
            get { return myMainpart; }
        }

        public JetPopupMenuTitleView Title
        {
            get { return myTitle; }
        }

        /// <summary>
        /// Overwrites the font, trimming, rendering method and background hint on the given
        /// instance and returns that same instance. The hint is the menu background color, so text
        /// is rendered for the color it will be drawn on.
        /// </summary>
        [NotNull]
        public RenderParams FillRenderParamsDefaults([NotNull] RenderParams renderparams)
        {
            if (renderparams == null)
                throw new ArgumentNullException("renderparams");

            renderparams.Font = myTheming.MenuFont.Value;
            renderparams.Trimming = StringTrimming.EllipsisCharacter;
            renderparams.TextRenderingMethod = TextRenderingMethod.RawGdi;
            renderparams.ExpectedBackgroundColorHintMode = ExpectedBackgroundColorHintMode.Local;
            renderparams.ExpectedBackgroundColorHint = Colors.Background;

            return renderparams;
        }
    }
}
