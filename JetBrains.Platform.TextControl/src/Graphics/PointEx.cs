/*
 * Holds an editor point as a pair of coordinates, with value equality, a hash that combines both,
 * and offsets by a Height, a Width or a Size that move only the matching axes. It also converts
 * from and to a System.Drawing PointF.
 */
using System.Drawing;

namespace JetBrains.TextControl.Graphics
{
    public struct PointEx
    {
        private readonly X myX;
        private readonly Y myY;

        public static readonly PointEx ORIGIN = new PointEx(X.Zero, Y.Zero);

        public PointEx(X x, Y y)
        {
            myX = x;
            myY = y;
        }

        public PointEx(PointF p)
        {
            myX = new X(p.X);
            myY = new Y(p.Y);
        }

        public X X { get { return myX; } }

        public Y Y { get { return myY; } }

        public bool Equals(PointEx point)
        {
            return myX.Equals(point.myX) && myY.Equals(point.myY);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is PointEx))
            {
                return false;
            }
            return Equals((PointEx)obj);
        }

        public override int GetHashCode()
        {
            // Multiplying by 29 makes points with swapped coordinates usually hash differently.
            return myX.GetHashCode()*29 + myY.GetHashCode();
        }

        public static bool operator ==(PointEx p1, PointEx p2)
        {
            return p1.Equals(p2);
        }

        public static bool operator !=(PointEx p1, PointEx p2)
        {
            return !p1.Equals(p2);
        }

        public static PointEx operator +(PointEx p, Height h)
        {
            return new PointEx(p.myX, p.myY + h);
        }

        public static PointEx operator +(PointEx p, Width w)
        {
            return new PointEx(p.myX + w, p.myY);
        }

        public static PointEx operator +(PointEx p, Size size)
        {
            // Both coordinates move by the size's components, so the result is the opposite corner
            // of a rectangle at this point with this size.
            return new PointEx(p.myX + size.Width, p.myY + size.Height);
        }

        public override string ToString()
        {
            return string.Format("({0}, {1})", myX, myY);
        }

        public PointF ToPointF()
        {
            return new PointF(myX.Value, myY.Value);
        }
    }
}
