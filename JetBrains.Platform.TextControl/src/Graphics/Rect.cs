/*
 * Describes an axis-aligned rectangle as left, top, width and height. It can be built from
 * coordinates, from a RectangleF, or from a point and a Size, and converts back to RectangleF.
 * Right and Bottom are derived by adding the width and height. Contains treats the rectangle as
 * half-open, and equality compares all four fields exactly. IntersectsWith tests whether an edge
 * of the other rectangle falls strictly inside this one on each axis.
 */
using System;
using System.Drawing;

namespace JetBrains.TextControl.Graphics
{
    public struct Rect
    {
        /// <summary>
        /// In this namespace Size means the struct declared here, not System.Drawing.Size, because
        /// members of the enclosing namespace are found before types imported by file-level using
        /// directives.
        /// </summary>
        public static readonly Rect EMPTY = new Rect(PointEx.ORIGIN, Size.EMPTY);

        private readonly X myLeft;
        private readonly Y myTop;
        private readonly Width myWidth;
        private readonly Height myHeight;

        public Rect(X left, Y top, Width width, Height height)
        {
            myLeft = left;
            myTop = top;
            myWidth = width;
            myHeight = height;
        }

        public Rect(RectangleF rectangleF)
        {
            myLeft = new X(rectangleF.Left);
            myTop = new Y(rectangleF.Top);
            myWidth = new Width(rectangleF.Width);
            myHeight = new Height(rectangleF.Height);
        }

        public Rect(PointEx position, Size size)
        {
            myLeft = position.X;
            myTop = position.Y;
            myWidth = size.Width;
            myHeight = size.Height;
        }

        public X Left { get { return myLeft; } }

        public Y Top { get { return myTop; } }

        public Width Width { get { return myWidth; } }

        public Height Height { get { return myHeight; } }

        public bool Equals(Rect rect)
        {
            return myTop.Equals(rect.myTop) && myLeft.Equals(rect.myLeft) &&
                   myHeight.Equals(rect.myHeight) && myWidth.Equals(rect.myWidth);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Rect))
            {
                return false;
            }
            return Equals((Rect)obj);
        }

        public bool Contains(X x, Y y)
        {
            // Left and top edges are inside, right and bottom edges are not, so adjacent
            // rectangles never both contain a shared edge point. A zero or negative width or
            // height contains nothing.
            return Top <= y && y < Bottom && Left <= x && x < Right;
        }

        public bool Contains(PointEx p)
        {
            return Contains(p.X, p.Y);
        }

        public override int GetHashCode()
        {
            int result = myTop.GetHashCode();
            // Uses the same multiply-by-29 combining as PointEx and Size, starting from the top.
            result = 29*result + myLeft.GetHashCode();
            result = 29*result + myWidth.GetHashCode();
            result = 29*result + myHeight.GetHashCode();
            return result;
        }

        public static bool operator ==(Rect r1, Rect r2)
        {
            return r1.Equals(r2);
        }

        public static bool operator !=(Rect r1, Rect r2)
        {
            return !r1.Equals(r2);
        }

        public Rect Offset(float deltaX, float deltaY)
        {
            // Only the position moves; width and height are kept.
            return new Rect(new X(myLeft.Value + deltaX), new Y(myTop.Value + deltaY), myWidth, myHeight);
        }

        public Y Bottom { get { return myTop + myHeight; } }

        public X Right { get { return myLeft + myWidth; } }

        public PointEx Location
        {
            get { return new PointEx(myLeft, myTop); }
        }

        public Size Size
        {
            get { return new Size(myWidth, myHeight); }
        }

        public bool IntersectsWith(Rect other)
        {
            // On each axis, checks whether the other rectangle's near or far edge lies strictly
            // between this one's edges. (0,0,10,10) against (5,5,10,10) gives true, since 5 lies
            // inside 0..10 on both axes. Edges that only touch, an identical rectangle, or one
            // that encloses this without any edge inside it all give false.
            return (Between(Left.Value, other.Left.Value, Right.Value) ||
                    Between(Left.Value, other.Right.Value, Right.Value)) &&
                   (Between(Top.Value, other.Top.Value, Bottom.Value) ||
                    Between(Top.Value, other.Bottom.Value, Bottom.Value));
        }

        private static bool Between(float a, float b, float c)
        {
            // A negative product means b lies strictly between a and c, in either order. b equal
            // to either end gives 0 and so false. For a=0, b=5, c=10 the product is 5 × -5 = -25.
            return (b - a)*(b - c) < 0;
        }

        public override string ToString()
        {
            // Prints the top-left corner, the opposite corner reached by adding the size, and the
            // size.
            return string.Format("Near {0} Far {1} Size {2}", Location, Location + Size, Size);
        }

        public RectangleF ToRectangleF()
        {
            return new RectangleF(Left.Value,
                                  Top.Value,
                                  Width.Value,
                                  Height.Value);
        }
    }
}
