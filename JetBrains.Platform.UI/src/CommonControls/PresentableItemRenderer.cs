/*
 * Lays out, paints, hit-tests and measures a presentable item as a row of icons plus one line of
 * rich text. Arrange fills a Layout in local coordinates with the origin at the top-left:
 * left-placed icons stack in from the left edge, right-placed ones in from the right edge, and the
 * first text line takes the gap between them. GetTextBounds, HitTest, Measure, Render and
 * RenderAnimatedFrame each run Arrange into a per-thread Layout, then shift the results by the
 * bounds' location. The render paths pass that same Layout to RenderCore, so Arrange must run
 * first. Null arguments throw; other exceptions in Arrange and RenderCore are logged.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.UI;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.Animation;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.CommonControls
{
    public static class PresentableItemRenderer
    {
        /// <summary>
        /// Output of Arrange. Its rectangles are relative to the arranged area's top-left, and an
        /// Empty rectangle marks an element that is not drawn.
        /// </summary>
        public class Layout
        {
            /// <summary>
            /// Null when the area was collapsed or Arrange stopped on an exception.
            /// </summary>
            public Size? DesiredSize;
            /// <summary>
            /// Indexed like item.Images, but it may be longer; entries past the image count are set
            /// to Empty.
            /// </summary>
            public Rectangle[] Icons;
            public Size Size;
            public Rectangle Text;
        }

        /// <summary>
        /// One Layout per thread, overwritten by every call on that thread, so callers must not
        /// keep it across calls.
        /// </summary>
        [ThreadStatic] internal static Layout ReusableLayout;

        public static void Arrange([NotNull] Graphics g, [NotNull] IPresentableItem item, Size size, [NotNull] RenderParams renderparams, [NotNull] IThemedIconManager themedIconManager, RasterizationResolution resolution, [NotNull] Layout layout)
        {
            if (g == null)       throw new ArgumentNullException("g");
            if (item == null)           throw new ArgumentNullException("item");
            if (renderparams == null)   throw new ArgumentNullException("renderparams");
            if (themedIconManager == null)   throw new ArgumentNullException("themedIconManager");
            if (layout == null) throw new ArgumentNullException("layout");

            try
            {
                // A collapsed area gives an empty layout, so nothing is painted or hit.
                if (Rects.IsCollapsed(size))
                {
                    layout.Size = new Size();
                    layout.DesiredSize = null;
                    if (layout.Icons != null)
                        for (int i = 0; i < layout.Icons.Length; i++)
                            layout.Icons[i] = Rectangle.Empty;
                    layout.Text = Rectangle.Empty;
                    return;
                }

                size = Rects.Normalize(size);
                layout.Size = size;
                // Cleared before any measuring, so a logged exception below leaves DesiredSize
                // null instead of the previous call's value.
                layout.DesiredSize = null;

                // The array only grows; a larger array left over from an earlier item has its tail
                // cleared after the loop.
                if (layout.Icons == null || layout.Icons.Length < item.Images.Count)
                    layout.Icons = new Rectangle[item.Images.Count];

                var bounds = new Rectangle(new Point(), size);

                int left = bounds.Left;
                int right = bounds.Right;

                int iconHeight = 0;
                for (int i = 0; i < item.Images.Count; ++ i)
                {
                    var image = item.Images[i];
                    var imageId = image.Icon;
                    var imageSize = themedIconManager.Icons[imageId].MeasureGdip(resolution);
                    iconHeight = imageSize.Height > iconHeight ? imageSize.Height : iconHeight;
                    switch (image.Placement)
                    {
                        case ImagePlacement.LEFT:
                            // Padding goes only between elements, never before the first left
                            // icon. With padding 2 and two 16-wide icons, the first lands at x 0
                            // and the second at x 18, leaving left at 34. Icons are centred
                            // vertically: in a 20-high area a 16-high icon gets y 2.
                            if (left > bounds.Left) left += renderparams.Padding;
                            if (left + imageSize.Width <= right)
                                layout.Icons[i] = Rects.Normalize(new Rectangle(new Point(left, bounds.Top + (bounds.Height - imageSize.Height)/2), imageSize));
                            else
                                layout.Icons[i] = Rectangle.Empty;
                            // An icon that did not fit is Empty but still advances left, so the
                            // elements after it and the desired width still count its space.
                            left += imageSize.Width;
                            break;
                        case ImagePlacement.RIGHT:
                            // Right is moved before the fit test, so the test compares the icon's
                            // new left edge with the left cursor.
                            if (right < bounds.Right) right -= renderparams.Padding;
                            right -= imageSize.Width;
                            if (left <= right)
                                layout.Icons[i] = Rects.Normalize(new Rectangle(new Point(right, bounds.Top + (bounds.Height - imageSize.Height)/2), imageSize));
                            else
                                layout.Icons[i] = Rectangle.Empty;
                            break;
                        default:
                            throw new InvalidOperationException($"{image.Placement} is not a valid placement for the presentable item image {image}.");
                    }
                }
                for (int i = item.Images.Count; i < layout.Icons.Length; ++ i)
                    layout.Icons[i] = Rectangle.Empty;

                // Adds a gap before the text only on a side where an icon was laid out.
                if (left > bounds.Left) left += renderparams.Padding;
                if (right < bounds.Right) right -= renderparams.Padding;

                // Only the first line of the text is measured and placed.
                var rt = GetFirstLine(item.RichText);
                if (!RichText.IsNullOrEmpty(rt))
                {
                    var size0 = rt.GetSize(g, renderparams);
                    iconHeight = size0.Height > iconHeight ? size0.Height : iconHeight;
                    // The free band between the cursors, at full height, is fitted to the measured
                    // text size with Rects.Dock and Rects.AlignCenterAndCrop; if the icons left no
                    // band, the text is Empty.
                    if (left <= right)
                    {
                        var rect = Rects.FromLtrbNonnegative(left, bounds.Top, right, bounds.Bottom);
                        rect = Rects.Dock(rect, System.Windows.Forms.DockStyle.Left, size0);
                        rect = Rects.AlignCenterAndCrop(size0, rect);
                        layout.Text = rect;
                    }
                    else
                        layout.Text = Rectangle.Empty;
                    // Advances even when the text got no room, so the desired width still includes
                    // the full text width.
                    left += size0.Width;
                }

                // Width is the space used from both edges. Two 16-wide left icons, padding 2 and
                // 50-wide text move left 0→16→34, then 36 after padding, then 86; with no right
                // icons the width is 86, and the height is the larger of 16 and the text height.
                layout.DesiredSize = new Size(left - bounds.Left + bounds.Right - right, iconHeight);
            }
            catch (Exception ex)
            {
                // Also catches the invalid-placement exception, which leaves the layout partly
                // filled.
                Logger.LogException(ex);
            }

        }

        public static Rectangle GetRichTextRectangle(Graphics g, Rectangle bounds, IPresentableItem item, RenderParams renderparams, IThemedIconManager themedIconManager, RasterizationResolution resolution, bool useAllLines = false)
        {            
            // Delegates to GetTextBounds, so only the first text line is bounded.
            return GetTextBounds(g, bounds, item, renderparams, themedIconManager, resolution);
        }

        public static Rectangle GetTextBounds(Graphics g, Rectangle bounds, IPresentableItem item, RenderParams renderparams, IThemedIconManager themedIconManager, RasterizationResolution resolution)
        {
            var layout = ReusableLayout ?? (ReusableLayout = new Layout());
            Arrange(g, item, bounds.Size, renderparams, themedIconManager, resolution, layout);

            // A collapsed text rectangle gives Empty; otherwise it is moved into the caller's
            // coordinates.
            if (!Rects.IsCollapsed(layout.Text))
                return Rects.Offset(layout.Text, new Size(bounds.Location));
            return Rectangle.Empty;
        }

        public static object HitTest(Graphics g, Point hitPoint, Rectangle bounds, IPresentableItem item, RenderParams renderparams, IThemedIconManager themedIconManager, out Rectangle elementRect, RasterizationResolution resolution)
        {
            var layout = ReusableLayout ?? (ReusableLayout = new Layout());
            Arrange(g, item, bounds.Size, renderparams, themedIconManager, resolution, layout);

            // Text is tested before icons, so the text wins where they overlap. A hit returns the
            // whole RichText, not only its first line.
            var p = new Size(bounds.Location);
            Rectangle rect = Rects.Offset(layout.Text, p);
            if (rect.Contains(hitPoint))
            {
                elementRect = Rects.Offset(layout.Text, p);
                return item.RichText;
            }
            if (layout.Icons != null)
            {
                // Bounded by both lengths because Icons can be longer than the image list.
                for (int i = 0; i < layout.Icons.Length && i < item.Images.Count; ++ i)
                    if (Rects.Offset(layout.Icons[i], p).Contains(hitPoint))
                    {
                        elementRect = Rects.Offset(layout.Icons[i], p);
                        return item.Images[i];
                    }
            }

            elementRect = Rectangle.Empty;
            return null;
        }

        public static Size Measure(Graphics g, IPresentableItem item, RenderParams renderparams, IThemedIconManager themedIconManager, RasterizationResolution resolution)
        {
            var layout = ReusableLayout ?? (ReusableLayout = new Layout());
            // Arranges against Rects.MaxSize rather than a real area, so the result is the
            // content's DesiredSize.
            Arrange(g, item, Rects.MaxSize, renderparams, themedIconManager, resolution, layout);

            // Gives 16 by 16 when Arrange produced no size, for example after a logged exception.
            if (!layout.DesiredSize.HasValue)
                return new Size(16, 16);

            return layout.DesiredSize.Value;
        }

        public static void Render(Graphics g, IPresentableItem item, Rectangle bounds, RenderParams renderparams, IThemedIconManager themedIconManager, RasterizationResolution resolution)
        {
            var layout = ReusableLayout ?? (ReusableLayout = new Layout());
            Arrange(g, item, bounds.Size, renderparams, themedIconManager, resolution, layout);

            // RenderCore draws the layout it is given and does not arrange by itself.
            RenderCore(g, item, bounds.Location, renderparams, themedIconManager, resolution, layout);
        }

        /// <summary>
        /// Renders <paramref name="fFrame"/> frame of animated item presentation.
        /// </summary>
        public static void RenderAnimatedFrame(Graphics g, IPresentableItem item, Rectangle bounds, RenderParams renderparams, IThemedIconManager themedIconManager, double fFrame, RasterizationResolution resolution)
        {
            var layout = ReusableLayout ?? (ReusableLayout = new Layout());
            Arrange(g, item, bounds.Size, renderparams, themedIconManager, resolution, layout);
            RenderCore(g, item, bounds.Location, renderparams, themedIconManager, resolution, layout, fFrame);
        }

        public static void RenderCore([NotNull] Graphics g, [NotNull] IPresentableItem item, Point location, [NotNull] RenderParams renderparams, [NotNull] IThemedIconManager themedIconManager, RasterizationResolution resolution, [NotNull] Layout layout, double? fAnimatedFrame = null)
        {
            if (g == null)
                throw new ArgumentNullException("g");
            if (item == null)
                throw new ArgumentNullException("item");
            if (renderparams == null)
                throw new ArgumentNullException("renderparams");
            if (themedIconManager == null)
                throw new ArgumentNullException("themedIconManager");
            if (layout == null)
                throw new ArgumentNullException("layout");

            try
            {
                var p = new Size(location);

                if (layout.Icons != null)
                {
                    for (int i = 0; i < item.Images.Count && i < layout.Icons.Length; ++ i)
                    {
                        var r = Rects.Offset(layout.Icons[i], p);
                        if (!Rects.IsCollapsed(r))
                        {
                            // An icon keeps its static paint unless a frame was requested and the
                            // icon is both an AnimatedIconId and a RotatedIconId.
                            bool fShowDefaultIcon = true;
                            // just draw animation
                            if (fAnimatedFrame != null && item.Images[i].Icon is AnimatedIconId)
                            {
                                var rotatedAnimatedIconId = item.Images[i].Icon as RotatedIconId;
                                if (rotatedAnimatedIconId != null)
                                {
                                    Bitmap frame = RotatedIconId.GdipBitmapFrames.GetAnimationFrameGdipBitmap(rotatedAnimatedIconId, fAnimatedFrame.Value, themedIconManager, resolution);

                                    // The frame bitmap is drawn at its own size at the rectangle's
                                    // position, not scaled to the rectangle.
                                    g.DrawImageUnscaled(frame, r);
                                    fShowDefaultIcon = false;
                                }
                            }
                            
                            if (fShowDefaultIcon)
                                themedIconManager.Icons[item.Images[i].Icon].PaintGdip(g, r, resolution);
                        }
                    }
                }

                // The first line is taken again from item.RichText here, so the item's text must
                // not change between Arrange and RenderCore, or the painted line may not match the
                // arranged rectangle.
                if (!Rects.IsCollapsed(layout.Text))
                {
                    var rt = GetFirstLine(item.RichText);
                    if (!RichText.IsNullOrEmpty(rt))
                        rt.Draw(g, Rects.Offset(layout.Text, p), renderparams);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Only '\n' counts as a line break. For "\n\nab\ncd" the loop strips two newlines and the
        /// split at index 2 returns "ab"; text with no newline is returned whole.
        /// </summary>
        private static RichText GetFirstLine(RichText text)
        {
            var rt = text;

            if (rt.Length == 0)
                return rt;

            // rm leading new lines
            while (rt.Length > 0 && rt.Text[0] == '\n')
                rt = rt.Split(1)[1];

            // return first-line-only text
            int idx = rt.Text.IndexOf('\n');
            // An index of 0 cannot happen here because leading newlines were removed. The split
            // happens at the newline.
            if (idx > 0)
                return rt.Split(idx)[0];
            return rt;
        }
    }
}
