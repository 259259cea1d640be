/*
 * Wraps a float vertical coordinate and keeps positions apart from distances in type: adding or
 * subtracting a Height moves a Y, and subtracting two Ys gives the Height between them. It
 * supports exact equality, all four ordering operators, Min and Max, and IComparable for sorting.
 */
using System;

namespace JetBrains.TextControl.Graphics
{
    public struct Y : IComparable
    {
        private readonly float myY;

        public Y(float y)
        {
            myY = y;
        }

        public float Value { get { return myY; } }

        public int CompareTo(object obj)
        {
            // The unboxing cast throws InvalidCastException for anything but a boxed Y, and
            // NullReferenceException for null.
            Y that = (Y)obj;
            // If either value is NaN, both tests fail and the result is 1 in both directions.
            if (Value == that.Value)
            {
                return 0;
            } else if (Value < that.Value) {
                return -1;
            } else {
                return 1;
            }
        }

        public override string ToString()
        {
            return myY.ToString("N");
        }

        public bool Equals(Y x) { return x.myY == myY; }

        public override bool Equals(object obj)
        {
            if (!(obj is Y))
            {
                return false;
            }
            return Equals((Y)obj);
        }

        public override int GetHashCode()
        {
            return myY.GetHashCode();
        }

        public static bool operator ==(Y x1, Y x2)
        {
            return x1.Equals(x2);
        }

        public static bool operator !=(Y x1, Y x2)
        {
            return !x1.Equals(x2);
        }

        public static readonly Y Zero = new Y(0);

        public static Y operator +(Y y, Height height)
        {
            return new Y(y.Value + height.Value);
        }

        public static Y operator -(Y y, Height height)
        {
            return new Y(y.Value - height.Value);
        }

        /// <summary>
        /// Subtracting two positions gives a distance: Y(30) - Y(12) is Height 18.
        /// </summary>
        public static Height operator- (Y left, Y right)
        {
            return new Height(left.Value - right.Value);
        }

        public static bool operator <(Y left, Y right)
        {
            return left.Value < right.Value;
        }

        public static bool operator >(Y left, Y right)
        {
            return left.Value > right.Value;
        }

        public static bool operator >=(Y left, Y right)
        {
            return left.Value >= right.Value;
        }

        public static bool operator <=(Y left, Y right)
        {
            return left.Value <= right.Value;
        }

        public static Y Max(Y left, Y right)
        {
            // On a tie, right is returned here, while Height.Max and Width.Max return left.
            return left.myY > right.myY ? left : right;
        }

        public static Y Min(Y left, Y right)
        {
            // On a tie, right is returned.
            return left.myY < right.myY ? left : right;
        }
    }
}
