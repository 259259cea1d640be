/*
 * Wraps a Visual Studio hierarchy item id as a pointer-sized value and defines the three reserved
 * ids as sentinels. Equality, hashing and ordering all go through the single stored value, and
 * conversions from uint or UIntPtr let callers pass raw ids across interop.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Interop.Declarations.VsShell
{
  [StructLayout(LayoutKind.Sequential, Pack = 4)]
  public struct VSITEMID : IEquatable<VSITEMID>, IComparable<VSITEMID>
  {
    /// <summary>
    /// The reserved ids sit at the top of the 32-bit range: NIL is 0xFFFFFFFF, ROOT is 0xFFFFFFFE
    /// and SELECTION is 0xFFFFFFFD.
    /// </summary>
    public static readonly VSITEMID VSITEMID_NIL = new VSITEMID { myValue = (UIntPtr) uint.MaxValue };
    public static readonly VSITEMID VSITEMID_ROOT = new VSITEMID {myValue = (UIntPtr) (uint.MaxValue - 1)};
    public static readonly VSITEMID VSITEMID_SELECTION = new VSITEMID {myValue = (UIntPtr) (uint.MaxValue - 2)};

    private UIntPtr myValue;

    public static bool operator ==(VSITEMID left, VSITEMID right)
    {
      return left.Equals(right);
    }

    public static explicit operator VSITEMID(UIntPtr value)
    {
      return new VSITEMID {myValue = value};
    }

    /// <summary>
    /// The uint is zero-extended, so (VSITEMID)uint.MaxValue equals VSITEMID_NIL.
    /// </summary>
    public static explicit operator VSITEMID(uint value)
    {
      return new VSITEMID {myValue = (UIntPtr) value};
    }

    public static explicit operator UIntPtr(VSITEMID cookie)
    {
      return cookie.myValue;
    }

    public static explicit operator ulong(VSITEMID cookie)
    {
      return (ulong) cookie.myValue;
    }

    public static bool operator !=(VSITEMID left, VSITEMID right)
    {
      return !left.Equals(right);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
        return false;
      return obj is VSITEMID && Equals((VSITEMID) obj);
    }

    public override int GetHashCode()
    {
      return myValue.GetHashCode();
    }

    public override string ToString()
    {
      return myValue.ToHexString();
    }

    /// <summary>
    /// Compares as unsigned 64-bit numbers. For example, ROOT (4294967294) sorts before NIL
    /// (4294967295), and both sort after small ordinary ids such as 5.
    /// </summary>
    public int CompareTo(VSITEMID other)
    {
      return ((ulong) this).CompareTo((ulong) other);
    }

    /// <summary>
    /// Compares the full pointer-sized value, so NIL matches only a stored value of exactly
    /// 0xFFFFFFFF.
    /// </summary>
    public bool Equals(VSITEMID other)
    {
      return other.myValue.Equals(myValue);
    }
  }
}
