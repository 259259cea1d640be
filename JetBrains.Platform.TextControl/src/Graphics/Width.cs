/*
 * Wraps a float horizontal extent as a type apart from Height and the coordinates. It has exact
 * float equality, the < and > comparisons, addition and subtraction, scaling by an integer, and
 * division by an integer or by another Width.
 */
namespace JetBrains.TextControl.Graphics
{
    public struct Width
    {
        private readonly float myWidth;

        public Width(float width)
        {
            myWidth = width;
        }

        public float Value { get { return myWidth; } }

        public override string ToString()
        {
            return myWidth.ToString("N");
        }

        /// <summary>
        /// Exact float comparison, so NaN never equals itself.
        /// </summary>
        public bool Equals(Width x) { return x.myWidth == myWidth; }

        public override bool Equals(object obj)
        {
            if (!(obj is Width))
            {
                return false;
            }
            return Equals((Width)obj);
        }

        public override int GetHashCode()
        {
            return myWidth.GetHashCode();
        }

        public static readonly Width ZERO = new Width(0);

        /// <summary>
        /// Only &gt; and &lt; are defined here; &gt;= and &lt;= are not.
        /// </summary>
        public static bool operator >(Width left, Width right)
        {
            return left.Value > right.Value;
        }

        public static bool operator <(Width left, Width right)
        {
            return left.Value < right.Value;
        }

        public static bool operator ==(Width x1, Width x2)
        {
            return x1.Equals(x2);
        }

        public static bool operator !=(Width x1, Width x2)
        {
            return !x1.Equals(x2);
        }

        public static Width operator +(Width x1, Width x2)
        {
            return new Width(x1.Value + x2.Value);
        }

        public static Width operator -(Width x1, Width x2)
        {
            return new Width(x1.Value - x2.Value);
        }

        public static Width Max(Width left, Width right)
        {
            // On a tie, left is returned.
            return left.Value >= right.Value ? left : right;
        }

        public static Width operator *(Width left, int right)
        {
            return new Width(left.Value * right);
        }

        public static Width operator /(Width left, int right)
        {
            return new Width(left.Value / right);
        }

        /// <summary>
        /// Counts how many of one width fit in another, truncating toward zero: 25 / 8 gives 3. A
        /// zero divisor yields infinity or NaN, and casting that to int in unchecked code does not
        /// throw but gives an unspecified value.
        /// </summary>
        public static int operator /(Width left, Width right)
        {
            return (int)(left.Value / right.Value);
        }
    }
}
