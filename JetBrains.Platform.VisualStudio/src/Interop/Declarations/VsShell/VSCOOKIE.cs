/*
 * Wraps a pointer-sized event sink cookie in its own type so it cannot be mixed up with plain
 * integers. Equality, hashing and text all come from the single stored value, and zero is the
 * Invalid sentinel that AssertValid rejects.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Interop.Declarations.VsShell
{
  /// <summary>
  /// Event sink cookie.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 4)]
  public struct VSCOOKIE : IEquatable<VSCOOKIE>
  {
    /// <summary>
    /// A default-constructed cookie also holds zero, so it compares equal to Invalid.
    /// </summary>
    public static readonly VSCOOKIE Invalid = new VSCOOKIE {myValue = UIntPtr.Zero};

    private UIntPtr myValue;

    public static bool operator ==(VSCOOKIE left, VSCOOKIE right)
    {
      return left.Equals(right);
    }

    public static explicit operator VSCOOKIE(UIntPtr value)
    {
      return new VSCOOKIE {myValue = value};
    }

    /// <summary>
    /// The uint is zero-extended, so (VSCOOKIE)0u equals Invalid.
    /// </summary>
    public static explicit operator VSCOOKIE(uint value)
    {
      return new VSCOOKIE {myValue = (UIntPtr)value};
    }

    public static explicit operator UIntPtr(VSCOOKIE cookie)
    {
      return cookie.myValue;
    }

    /// <summary>
    /// Widening to ulong is lossless on both 32- and 64-bit processes.
    /// </summary>
    public static explicit operator ulong(VSCOOKIE cookie)
    {
      return (ulong)cookie.myValue;
    }

    public static bool operator !=(VSCOOKIE left, VSCOOKIE right)
    {
      return !left.Equals(right);
    }

    /// <summary>
    /// Throws InvalidOperationException only when the stored value is zero; any nonzero cookie
    /// passes.
    /// </summary>
    public void AssertValid()
    {
      if (this == Invalid)
        throw new InvalidOperationException(string.Format("The VS Cookie is invalid."));
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
        return false;
      // A boxed cookie is unboxed and compared by value; an object of any other type is never
      // equal.
      return obj is VSCOOKIE && Equals((VSCOOKIE)obj);
    }

    public override int GetHashCode()
    {
      return myValue.GetHashCode();
    }

    public override string ToString()
    {
      return myValue.ToHexString();
    }

    public bool Equals(VSCOOKIE other)
    {
      return other.myValue.Equals(myValue);
    }
  }
}
