/*
 * Small numeric extensions: invariant round-trip text for float and double, byte-size multipliers,
 * NaN, infinity and signed-zero tests, clamping and an inclusive range test, each standalone.
 */
using System;
using System.Globalization;
using System.Linq;
using JetBrains.Util;

namespace JetBrains
{
  public static class NumberUtil
  {
    /// <summary>
    /// Converts floating point values (float or double) in a roundtrip manner using invariant culture.
    /// To convert other types to string invariantly, use Convert.ToString(value, culture) directly.
    /// </summary>
    public static string FloatingToStringRoundtrip<T>(T value)
    {
      // The boxed type test picks format "R", whose invariant text parses back to the same value;
      // any other T uses its own ToString, which is culture-sensitive for types such as decimal.
      if (value is double)
        return ((double) (object) value).ToString("R", CultureInfo.InvariantCulture);
      if (value is float)
        return ((float) (object) value).ToString("R", CultureInfo.InvariantCulture);
      return value.ToString();
    }

    public static int Kilobytes(this int number)
    {
      // 4.Kilobytes() gives 4096, and 3.Megabytes() gives 3 * 1048576 = 3145728.
      return number * 1024;
    }

    public static int Megabytes(this int number)
    {
      return number * 1024 * 1024;
    }

    #region IsNanOrInf

    public static bool IsNanOrInf(this double number)
    {
      return double.IsNaN(number) || double.IsInfinity(number);
    }

    public static bool IsNaN(this double number)
    {
      return double.IsNaN(number);
    }

    public static bool IsPositiveInfinity(this double number)
    {
      return double.IsPositiveInfinity(number);
    }

    public static bool IsNegativeInfinity(this double number)
    {
      return double.IsNegativeInfinity(number);
    }

    public static bool IsInfinity(this double number)
    {
      return double.IsInfinity(number);
    }

    public static unsafe bool IsPositiveZero(this double value)
    {
      unchecked
      {
        // Compares the raw bits, because +0.0 is all zero bits and -0.0 is only the sign bit,
        // which is long.MinValue as a long, whereas value == 0.0 is true for both.
        return *((long*)(&value)) == 0;
      }
    }

    public static unsafe bool IsNegativeZero(this double value)
    {
      unchecked
      {
        return *((long*)(&value)) == long.MinValue;
      }
    }

    public static bool IsNaN(this float value)
    {
      return float.IsNaN(value);
    }

    public static bool IsNanOrInf(this float number)
    {
      return float.IsNaN(number) || float.IsInfinity(number);
    }

    public static bool IsPositiveInfinity(this float number)
    {
      return float.IsPositiveInfinity(number);
    }

    public static bool IsNegativeInfinity(this float number)
    {
      return float.IsNegativeInfinity(number);
    }

    public static bool IsInfinity(this float number)
    {
      return IsInfinity((double) number);
    }

    public static unsafe bool IsPositiveZero(this float number)
    {
      unchecked
      {
        return *((uint*)(&number)) == 0;
      }
    }

    public static unsafe bool IsNegativeZero(this float number)
    {
      unchecked
      {
        // The 32-bit form of the same test: -0.0f is exactly the sign bit 0x80000000.
        return *((uint*)(&number)) == 0x80000000;
      }
    }

    #endregion

    #region Clamp

    public static double Clamp(this double value, double min, double max)
    {
      // Clamp(5, 0, 3) gives Max(5, 0) = 5, then Min(5, 3) = 3; if min exceeds max the result is
      // always max.
      return Math.Min(Math.Max(value, min), max);
    }

    public static int Clamp(this int value, int min, int max)
    {
      return Math.Min(Math.Max(value, min), max);
    }

    #endregion

    #region InRange

    public static bool InRange<T>(this T value, T min, T max) where T : IComparable
    {
      // Both bounds are inclusive: 3.InRange(1, 3) is true since 3.CompareTo(1) > 0 and
      // 3.CompareTo(3) == 0.
      return value.CompareTo(min) >= 0 && max.CompareTo(value) >= 0;
    }

    #endregion
  }
}
