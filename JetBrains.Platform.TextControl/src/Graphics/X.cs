/*
 * A horizontal coordinate held as a float. Subtracting two X values gives a Width, and adding or
 * subtracting a Width gives another X. Comparisons and CompareTo compare the stored values, and
 * Equals uses exact float equality.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.TextControl.Graphics
{
  public struct X : IComparable
  {
    public static readonly X Zero = new X(0);

    //  ---------------------------------------------------------------------------

    private readonly float myX;

    //  ---------------------------------------------------------------------------

    public X(float x)
    {
      myX = x;
    }

    //  ---------------------------------------------------------------------------

    public float Value { get { return myX; } }

    //  ---------------------------------------------------------------------------

    #region IComparable Members

    /// <summary>
    /// Compares current instance with specified object
    /// </summary>
    /// <param name="obj">
    /// Object to compare with
    /// </param>
    /// <returns>
    /// Negative number  if current instance is less than specified object,
    /// Positive number  if current instance is greater that specified object,
    /// 0 - otherwise
    /// </returns>
    public int CompareTo(object obj)
    {
      // The argument must be a boxed X; any other object fails the cast and throws.
      var other = (X)obj;
      if (Value != other.Value)
      {
        if (Value < other.Value) return -1;
        return 1;
      }

      return 0;
    }

    #endregion

    //  ---------------------------------------------------------------------------

    [NotNull]
    public override string ToString()
    {
      // Format "N" uses the current culture's group separators and default decimal count, so
      // 1234.5 prints as 1,234.50 under en-US.
      return myX.ToString("N");
    }

    public bool Equals(X x)
    {
      return x.myX == myX;
    }

    public override bool Equals(object obj)
    {
      if (!(obj is X)) return false;
      return Equals((X)obj);
    }

    public override int GetHashCode()
    {
      return myX.GetHashCode();
    }

    //  ---------------------------------------------------------------------------

    public static bool operator ==(X x1, X x2) { return x1.Equals(x2); }

    public static bool operator !=(X x1, X x2) { return !x1.Equals(x2); }

    public static X operator +(X x, Width width) { return new X(x.Value + width.Value); }
    public static X operator -(X x, Width width) { return new X(x.Value - width.Value); }
    /// <summary>
    /// The difference of two positions is a width; for example, 30 minus 12 gives a Width of 18.
    /// </summary>
    public static Width operator -(X left, X right) { return new Width(left.Value - right.Value); }

    public static bool operator <(X left, X right) { return left.Value < right.Value; }
    public static bool operator >(X left, X right) { return left.Value > right.Value; }
    public static bool operator >=(X left, X right) { return left.Value >= right.Value; }
    public static bool operator <=(X left, X right) { return left.Value <= right.Value; }

    //  ---------------------------------------------------------------------------

    public static X Min(X left, X right)
    {
      // Equal values return right, and Max does the same, so for a tie both return the same
      // argument.
      return left.Value < right.Value ? left : right;
    }

    public static X Max(X left, X right)
    {
      return left.Value > right.Value ? left : right;
    }
  }
}
