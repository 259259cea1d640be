/*
 * Wraps a float vertical extent as its own type, apart from widths and coordinates. It has exact
 * float equality, arithmetic with another Height or a scalar, and a Max helper.
 */
namespace JetBrains.TextControl.Graphics
{
    public struct Height
    {
        private readonly float myHeight;

        public Height(float height)
        {
            myHeight = height;
        }

        public float Value { get { return myHeight; } }

        public override string ToString()
        {
            // "N" uses the current culture with group separators and two decimals, so 1234.5
            // prints as 1,234.50 in an English culture.
            return myHeight.ToString("N");
        }

        /// <summary>
        /// Exact float comparison: values that differ only by rounding are unequal, and NaN never
        /// equals itself.
        /// </summary>
        public bool Equals(Height x) { return x.myHeight == myHeight; }

        public override bool Equals(object obj)
        {
            if (!(obj is Height))
            {
                return false;
            }
            return Equals((Height)obj);
        }

        public static bool operator ==(Height x1, Height x2)
        {
            return x1.Equals(x2);
        }

        public static bool operator !=(Height x1, Height x2)
        {
            return !x1.Equals(x2);
        }

        public static Height operator +(Height x1, Height x2)
        {
            return new Height(x1.myHeight + x2.myHeight);
        }

        public static Height operator -(Height x1, Height x2)
        {
            return new Height(x1.myHeight - x2.myHeight);
        }

        public static Height operator -(Height h)
        {
            return new Height(-h.myHeight);
        }

        /// <summary>
        /// Dividing by 0 does not throw; the float result is infinity or NaN.
        /// </summary>
        public static Height operator /(Height h, int i)
        {
            return new Height(h.myHeight / i);
        }

        public static Height operator *(Height h, int i)
        {
            return new Height(h.myHeight * i);
        }

        public static Height operator *(Height h, float f)
        {
            return new Height(h.myHeight * f);
        }

        public static Height Max(Height left, Height right)
        {
            // On a tie, left is returned.
            return left.Value >= right.Value ? left : right;
        }

        public override int GetHashCode()
        {
            return myHeight.GetHashCode();
        }

        public static readonly Height ZERO = new Height(0);
    }
}
