/*
 * Implements placement logic for scrolling a text control. The viewport rectangle and the visible
 * document range are kept in guarded read-only properties, and a requested scroll type is turned
 * into a canvas point for the abstract ScrollTo(PointEx). The helpers convert a position to its
 * canvas rectangle and choose a horizontal origin that brings it into view. They pick the vertical
 * origin by centering, top alignment or minimal movement. ScrollTo may also skip scrolling when
 * the position is already visible.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Graphics;
using JetBrains.Util;

namespace JetBrains.TextControl.BaseImpl
{
    public abstract class TextControlScrollingBase : ITextControlScrolling, IVisibleAreaChange
    {
        /// <summary>
        /// Fraction of the viewport height left above a centered position: with a height of 100,
        /// the position's top lands 38 units below the viewport top.
        /// </summary>
        private const float CENTER_RATIO = 0.38f;

        protected static readonly StandardPreconditions.ReadonlyToken myReadonly = new StandardPreconditions.ReadonlyToken("TextControlScrollingBase");
        private readonly ITextControl myTextControl;
        private readonly IProperty<TextControlPosRange> myViewportRange;
        private readonly IProperty<Rect> myViewportRect;

        protected TextControlScrollingBase([NotNull] ITextControl textControl)
        {
            if (textControl == null) throw new ArgumentNullException("textControl");
            myTextControl = textControl;

            var lifetime = textControl.Lifetime;

            // Both properties start as placeholders: a 1 by 1 rectangle at the origin and an empty
            // document range. Writes to them require the myReadonly token.
            myViewportRect = PropertyValidatorFluent.EnsureReadonly(
                new Property<Rect>(lifetime, "ViewportRect", new Rect(new PointEx(), new Size(new Width(1), new Height(1)))).EnsureGuarded(),
                myReadonly);
            myViewportRange = PropertyValidatorFluent.EnsureReadonly(
                new Property<TextControlPosRange>(lifetime, "ViewportRange",
                    TextControlPosRange.FromDocRange(myTextControl, new TextRange())).EnsureGuarded(), myReadonly);
        }

        ITextControl IVisibleAreaChange.TextControl { get { return myTextControl; } }

        public IProperty<Rect> ViewportRect
        {
            get { return myViewportRect; }
        }

        public IProperty<TextControlPosRange> ViewportRange
        {
            get { return myViewportRange; }
        }

        public ITextControl TextControl
        {
            get { return myTextControl; }
        }

        public abstract void ScrollTo(PointEx canvasPosition);

        /// <summary>
        /// Keeps the current left edge when the rectangle fits horizontally, otherwise moves by the
        /// least amount. With a view starting at 0 with width 100 and a rectangle spanning 120 to
        /// 130, the result is 130 - 100 = 30.
        /// </summary>
        private static X CalculateVisibleX(Rect visibleArea, Rect rect)
        {
            X visibleX = visibleArea.Left;
            if (rect.Left < visibleArea.Left)
            {
                visibleX = rect.Left;
            }
            else if (rect.Right > visibleArea.Right)
            {
                visibleX = rect.Right - visibleArea.Width;
            }
            return visibleX;
        }

        protected PointEx GetPointForCenter(ITextControlPos position)
        {
            Rect rect = position.ToCanvas();
            Rect visibleArea = ViewportRect.Value;
            X visibleX = CalculateVisibleX(visibleArea, rect);

            Y visibleY = rect.Top - visibleArea.Height*CENTER_RATIO;
            return new PointEx(visibleX, visibleY);
        }

        protected bool GetPointForRelative(ITextControlPos position, out PointEx point)
        {
            Rect rect = position.ToCanvas();
            Rect visibleArea = ViewportRect.Value;
            // Only the top-left corner is tested, and returning false means no scroll is needed.
            if (visibleArea.Contains(rect.Left, rect.Top))
            {
                point = new PointEx();
                return false;
            }

            X visibleX = CalculateVisibleX(visibleArea, rect);

            // Vertical movement is also minimal: a position above the view becomes the new top,
            // and one below it is aligned to the bottom edge.
            Y visibleY = visibleArea.Top;
            if (rect.Top < visibleArea.Top)
            {
                visibleY = rect.Top;
            }
            else if (rect.Bottom > visibleArea.Bottom)
            {
                visibleY = rect.Bottom - visibleArea.Height;
            }
            point = new PointEx(visibleX, visibleY);
            return true;
        }

        protected PointEx GetPointForTop(ITextControlPos position)
        {
            Rect rect = position.ToCanvas();
            Rect visibleArea = ViewportRect.Value;
            X visibleX = CalculateVisibleX(visibleArea, rect);

            Y visibleY = rect.Top;
            return new PointEx(visibleX, visibleY);
        }

        public virtual void ScrollTo(ITextControlPos position, TextControlScrollType scrollType)
        {
            PointEx point;
            Rect visibleArea = ViewportRect.Value;

            switch (scrollType)
            {
                case TextControlScrollType.Smart:
                case TextControlScrollType.SmartDirectionalUp:
                case TextControlScrollType.SmartDirectionalDown:
                    // The smart modes scroll only as far as needed and return without scrolling
                    // when the position is already visible.
                    if (!GetPointForRelative(position, out point))
                        return;
                    break;

                case TextControlScrollType.CenterInView:
                    point = GetPointForCenter(position);
                    break;

                case TextControlScrollType.TopOfView:
                    point = GetPointForTop(position);
                    break;

                // Centers only when the centered origin is at or above the current top, so the
                // view moves up or stays; LowerHalf below does the reverse.
                case TextControlScrollType.UpperHalf:
                    point = GetPointForCenter(position);
                    if (point.Y > visibleArea.Top)
                        return;
                    break;
                case TextControlScrollType.LowerHalf:
                    point = GetPointForCenter(position);
                    if (point.Y < visibleArea.Top)
                        return;
                    break;

                // Skips scrolling when the position's document offset is inside the normalized
                // visible range; otherwise it centers the position.
                case TextControlScrollType.DontCare:
                    if (ViewportRange.Value.ToDocRangeNormalized().Contains(position.ToDocOffset()))
                        return;
                    point = GetPointForCenter(position);
                    break;

                default:
                    throw new ArgumentOutOfRangeException("scrollType", scrollType, "Unknown text scroll type " + scrollType);
            }

            ScrollTo(point);
        }
    }
}
