using System;

namespace JetBrains.Util.XMath
{
  /// <summary>
  /// An integer of any size, for the key arithmetic of signatures (modPow); byte arrays are big-endian magnitudes,
  /// the most significant byte first.
  /// </summary>
  public sealed class BigInteger : IEquatable<BigInteger>
  {
    public static readonly BigInteger Zero = new BigInteger(0);

    private readonly System.Numerics.BigInteger myValue;

    private BigInteger(System.Numerics.BigInteger value)
    {
      myValue = value;
    }

    public BigInteger(long value)
      : this(new System.Numerics.BigInteger(value))
    {
    }

    /// <summary>
    /// The non-negative number whose big-endian bytes are given.
    /// </summary>
    public BigInteger(byte[] bytes)
    {
      if (bytes == null) throw new ArgumentNullException("bytes");
      // System.Numerics takes little-endian two's complement: reverse and add a zero sign byte
      var littleEndian = new byte[bytes.Length + 1];
      for (int i = 0; i < bytes.Length; i++)
        littleEndian[i] = bytes[bytes.Length - 1 - i];
      myValue = new System.Numerics.BigInteger(littleEndian);
    }

    /// <summary>
    /// Parses digits of the given radix (2 to 36, letters either case), with an optional leading minus.
    /// </summary>
    public BigInteger(string value, int radix)
    {
      if (value == null) throw new ArgumentNullException("value");
      if (radix < 2 || radix > 36) throw new ArgumentOutOfRangeException("radix", radix, "The radix must be from 2 to 36.");
      string digits = value.Trim();
      bool negative = digits.StartsWith("-");
      if (negative)
        digits = digits.Substring(1);
      if (digits.Length == 0) throw new FormatException("No digits in \"" + value + "\".");
      var result = System.Numerics.BigInteger.Zero;
      foreach (char c in digits)
      {
        int digit = char.IsDigit(c) ? c - '0' : char.IsLetter(c) ? char.ToUpperInvariant(c) - 'A' + 10 : -1;
        if (digit < 0 || digit >= radix) throw new FormatException(string.Format("Invalid digit '{0}' for radix {1} in \"{2}\".", c, radix, value));
        result = result * radix + digit;
      }
      myValue = negative ? -result : result;
    }

    public static implicit operator BigInteger(long value)
    {
      return new BigInteger(value);
    }

    /// <summary>
    /// this^exponent mod modulus, from 0 to modulus - 1.
    /// </summary>
    public BigInteger modPow(BigInteger exponent, BigInteger modulus)
    {
      var result = System.Numerics.BigInteger.ModPow(myValue, exponent.myValue, modulus.myValue);
      if (result.Sign < 0)
        result += System.Numerics.BigInteger.Abs(modulus.myValue);
      return new BigInteger(result);
    }

    /// <summary>
    /// The lowest 32 bits as an int.
    /// </summary>
    public int IntValue()
    {
      return unchecked((int)(uint)(myValue & uint.MaxValue));
    }

    /// <summary>
    /// The big-endian bytes of the magnitude, with no leading zero bytes (one byte for zero).
    /// </summary>
    public byte[] getBytes()
    {
      byte[] littleEndian = System.Numerics.BigInteger.Abs(myValue).ToByteArray();
      int length = littleEndian.Length;
      while (length > 1 && littleEndian[length - 1] == 0)
        length--;
      var bytes = new byte[length];
      for (int i = 0; i < length; i++)
        bytes[i] = littleEndian[length - 1 - i];
      return bytes;
    }

    public static BigInteger operator |(BigInteger left, BigInteger right)
    {
      return new BigInteger(left.myValue | right.myValue);
    }

    public static BigInteger operator >>(BigInteger value, int shift)
    {
      return new BigInteger(value.myValue >> shift);
    }

    public static bool operator ==(BigInteger left, BigInteger right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(BigInteger left, BigInteger right)
    {
      return !Equals(left, right);
    }

    public bool Equals(BigInteger other)
    {
      return !ReferenceEquals(other, null) && myValue.Equals(other.myValue);
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as BigInteger);
    }

    public override int GetHashCode()
    {
      return myValue.GetHashCode();
    }

    public override string ToString()
    {
      return myValue.ToString();
    }
  }
}
