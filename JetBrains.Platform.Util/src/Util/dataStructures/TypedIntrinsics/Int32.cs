/*
 * Wraps an int in a struct tagged with a type parameter, so integers with different meanings
 * become distinct types that the compiler will not mix. No member uses TType; it only separates
 * the types. Arithmetic, comparison, parsing, formatting and IConvertible all forward to the
 * wrapped Value. Conversion to and from a plain int is explicit only, so mixing tags or plain ints
 * needs a visible cast.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using JetBrains.Annotations;


namespace JetBrains.Util.dataStructures.TypedIntrinsics
{
  [StructLayout(LayoutKind.Auto)]
  public struct Int32<TType>
    : IEquatable<Int32<TType>>, IComparable, IFormattable, IConvertible, IComparable<Int32<TType>>
  {
    public static readonly Int32<TType> O = new Int32<TType> {Value = 0};

    public static readonly Int32<TType> I = new Int32<TType> {Value = 1};
    /// <summary>
    /// The bounds of the underlying int.
    /// </summary>
    public static readonly Int32<TType> MaxValue = new Int32<TType> {Value = Int32.MaxValue};
    public static readonly Int32<TType> MinValue = new Int32<TType> {Value = Int32.MinValue};


    // ReSharper disable InconsistentNaming

    // don't make this a property! - this will be hell to serialize this field
    private int Value;

    // ReSharper restore InconsistentNaming

    public Int32<TType> Minus1()
    {
      // Steps by one through the subtraction operator. In an unchecked context, MinValue.Minus1()
      // wraps to MaxValue, and Plus1 on MaxValue wraps the same way.
      return this - I;
    }

    public Int32<TType> Plus1()
    {
      return this + I;
    }
    /// <summary>
    /// The operators follow ordinary int rules on Value. Overflow wraps unless the code is compiled
    /// as checked. Division truncates toward zero (7/2 gives 3, -7/2 gives -3) and throws
    /// DivideByZeroException for a zero divisor.
    /// </summary>
    public static Int32<TType> operator +(Int32<TType> α, Int32<TType> β)
    {
      return new Int32<TType> {Value = α.Value + β.Value};
    }

    public static Int32<TType> operator - (Int32<TType> α, Int32<TType> β)
    {
      return new Int32<TType> {Value = α.Value - β.Value};
    }

    public static Int32<TType> operator / (Int32<TType> α, Int32<TType> β)
    {
      return new Int32<TType> {Value = α.Value / β.Value};
    }

    /// <summary>
    /// Shifts take a plain int count. As with int, only the low five bits of the count are used, so
    /// shifting by 33 acts like shifting by 1.
    /// </summary>
    public static Int32<TType> operator >> (Int32<TType> α, int β)
    {
      return new Int32<TType> {Value = α.Value >> β};
    }

    public static Int32<TType> operator << (Int32<TType> α, int β)
    {
      return new Int32<TType> {Value = α.Value << β};
    }

    public static Int32<TType> operator * (Int32<TType> α, Int32<TType> β)
    {
      return new Int32<TType> {Value = α.Value * β.Value};
    }

    public static Int32<TType> operator ++ (Int32<TType> α)
    {
      return new Int32<TType> {Value = α.Value + 1};
    }

    public static Int32<TType> operator -- (Int32<TType> α)
    {
      return new Int32<TType> {Value = α.Value - 1};
    }

    /// <summary>
    /// Equality and inequality go through Equals, which compares Value.
    /// </summary>
    public static bool operator == (Int32<TType> left, Int32<TType> right)
    {
      return left.Equals(right);
    }

    public static bool operator != (Int32<TType> left, Int32<TType> right)
    {
      return !left.Equals(right);
    }

    /// <summary>
    /// Both conversions are explicit, so a plain int or a value with another tag cannot slip in
    /// unnoticed. Moving a value between two tags goes through int.
    /// </summary>
    public static explicit operator int (Int32<TType> other)
    {
      return other.Value;
    }

    public static explicit operator Int32<TType>(int other)
    {
      return new Int32<TType>{Value = other};
    }

    public static bool operator >= (Int32<TType> α, Int32<TType> β)
    {
      return α.Value >= β.Value;
    }

    public static bool operator <= (Int32<TType> α, Int32<TType> β)
    {
      return α.Value <= β.Value;
    }

    public static bool operator > (Int32<TType> α, Int32<TType> β)
    {
      return α.Value > β.Value;
    }

    public static bool operator < (Int32<TType> α, Int32<TType> β)
    {
      return α.Value < β.Value;
    }

    /// <summary>
    /// As with int, Math.Abs throws OverflowException for MinValue.
    /// </summary>
    public static Int32<TType> Abs(Int32<TType> α)
    {
      return new Int32<TType> {Value = Math.Abs(α.Value)};
    }

    public static Int32<TType> Max(Int32<TType> α, Int32<TType> β)
    {
      // When the values are equal, both Max and Min return β.
      return α.Value > β.Value ? α : β;
    }

    public static Int32<TType> Min(Int32<TType> α, Int32<TType> β)
    {
      return α.Value < β.Value ? α : β;
    }


    /// <summary>
    /// Returns the limited value, else if value is less than minimum (inclusive) returns minimum,
    /// else if value is greater than or equal to maximum (exclusive) returns maximum; otherwise returns the value.
    /// </summary>
    /// <param name="minInclusive">The inclusive minimum value of this index.</param>
    /// <param name="maxExclusive">The exclusive maximum value of this index.</param>
    /// <returns>The limited index.</returns>
    /// <exception cref="System.ArgumentException"><paramref name="minInclusive"/> is greater than <paramref name="maxExclusive"/>.</exception>
    public Int32<TType> Limited(Int32<TType> minInclusive, Int32<TType> maxExclusive)
    {
      // An empty range returns minInclusive, and this check runs before the normalization check.
      if (minInclusive == maxExclusive)
        return minInclusive;

      if (minInclusive > maxExclusive)
      {
        var exception = new ArgumentException("The range must be normalized.");
        throw exception;
      }
      // Example for the range [0, 5): 7 gives 4, which is maxExclusive minus one; -2 gives 0; 3
      // stays 3.
      if (Value < minInclusive.Value)
        return minInclusive;
      return Value < maxExclusive.Value ? this : maxExclusive.Minus1();
    }

    /// <summary>
    /// Each Parse overload throws in the same way int.Parse does on malformed or out-of-range text.
    /// </summary>
    public static Int32<TType> Parse(string s)
    {
      return new Int32<TType> {Value = Int32.Parse(s)};
    }

    public static Int32<TType> Parse(string s, NumberStyles style)
    {
      return new Int32<TType> {Value = Int32.Parse(s, style)};
    }

    public static Int32<TType> Parse(string s, IFormatProvider provider)
    {
      return new Int32<TType> {Value = Int32.Parse(s, provider)};
    }

    public static Int32<TType> Parse(string s, NumberStyles style, IFormatProvider provider)
    {
      return new Int32<TType> {Value = Int32.Parse(s, style, provider)};
    }


    public static bool TryParse(string s, out Int32<TType> result)
    {
      // On failure the result stays default, which is zero.
      result = default(Int32<TType>);

      int value;
      if (!Int32.TryParse(s, out value))
        return false;

      result.Value = value;

      return true;
    }

    public static bool TryParse(string s, NumberStyles style, IFormatProvider provider, out Int32<TType> result)
    {
      result = default(Int32<TType>);

      int value;
      if (!Int32.TryParse(s, style, provider, out value))
        return false;

      result.Value = value;

      return true;
    }

    public static IEnumerable<Int32<TType>> Range(Int32<TType> start, Int32<TType> count)
    {
      // Yields start, start+1 and so on, count values in total. A zero or negative count yields
      // nothing. The bound is evaluated again at each step.
      for (var i = start.Value; i < start.Value + count.Value; i++)
        yield return new Int32<TType> {Value = i};
    }


    public static IEnumerable<Int32<TType>> Range( Int32<TType> count )
    {
      // Counts from zero: Range(3) yields 0, 1, 2.
      return Range(Int32<TType>.O, count);
    }


    public string ToString(string format)
    {
      return Value.ToString(format);
    }

    public string ToString(IFormatProvider provider)
    {
      return Value.ToString(provider);
    }

    public string ToString(string format, IFormatProvider provider)
    {
      return Value.ToString(format, provider);
    }


    // ReSharper disable AssignNullToNotNullAttribute
    public override bool Equals(object obj)
      // ReSharper restore AssignNullToNotNullAttribute
    {
      if (ReferenceEquals(null, obj))
        return false;
      // Only a boxed value of the same Int32<TType> is equal. A boxed plain int, or a value with
      // another tag, is not equal even when the numbers match.
      return obj is Int32<TType> && Equals((Int32<TType>) obj);
    }

    public override int GetHashCode()
    {
      // The hash code is the value itself, which keeps it consistent with Equals.
      return Value;
    }


    public override string ToString()
    {
      // The default ToString uses the N0 format, so it adds group separators for the current
      // culture; for example, 1234567 prints as 1,234,567 in en-US.
      return Value.ToString("N0");
    }


    #region Implementation of IComparable

    int IComparable.CompareTo(object obj)
    {
      // For any other object, null included, this returns -1, which orders this instance first,
      // instead of throwing.
      if (!(obj is Int32<TType>))
        return -1;
      return Value.CompareTo(((Int32<TType>) obj).Value);
    }

    #endregion


    #region Implementation of IComparable<in Int32>

    int IComparable<Int32<TType>>.CompareTo(Int32<TType> other)
    {
      return Value.CompareTo(other.Value);
    }

    #endregion


    #region Implementation of IConvertible

    /// <summary>
    /// The IConvertible members delegate to the int. Narrowing conversions such as ToByte throw
    /// OverflowException when the value is out of range, ToDateTime throws InvalidCastException,
    /// and GetTypeCode reports Int32.
    /// </summary>
    TypeCode IConvertible.GetTypeCode()
    {
      return Value.GetTypeCode();
    }

    bool IConvertible.ToBoolean(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToBoolean(provider);
    }

    byte IConvertible.ToByte(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToByte(provider);
    }

    char IConvertible.ToChar(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToChar(provider);
    }

    DateTime IConvertible.ToDateTime(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToDateTime(provider);
    }

    decimal IConvertible.ToDecimal(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToDecimal(provider);
    }

    double IConvertible.ToDouble(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToDouble(provider);
    }

    short IConvertible.ToInt16(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToInt16(provider);
    }

    int IConvertible.ToInt32(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToInt32(provider);
    }

    long IConvertible.ToInt64(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToInt64(provider);
    }

    sbyte IConvertible.ToSByte(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToSByte(provider);
    }

    float IConvertible.ToSingle(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToSingle(provider);
    }

    string IConvertible.ToString(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToString(provider);
    }

    object IConvertible.ToType(Type conversionType, IFormatProvider provider)
    {
      return ((IConvertible) Value).ToType(conversionType, provider);
    }

    ushort IConvertible.ToUInt16(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToUInt16(provider);
    }

    uint IConvertible.ToUInt32(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToUInt32(provider);
    }

    ulong IConvertible.ToUInt64(IFormatProvider provider)
    {
      return ((IConvertible) Value).ToUInt64(provider);
    }

    #endregion


    #region Implementation of IEquatable<Int32<TType>>

    /// <summary>
    /// Plain value equality of the wrapped int. The tag plays no part at run time.
    /// </summary>
    public bool Equals(Int32<TType> other)
    {
      return other.Value == Value;
    }

    #endregion


    #region Implementation of IFormattable

    string IFormattable.ToString(string format, IFormatProvider formatProvider)
    {
      return Value.ToString(format, formatProvider);
    }

    #endregion
  }
}
