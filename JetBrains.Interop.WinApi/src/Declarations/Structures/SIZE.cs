/*
 * Holds a width/height pair of 32-bit integers in sequential layout, matching the native SIZE
 * structure, and converts implicitly to and from System.Drawing.Size so either can be passed where
 * the other is expected. Equality and hashing use both fields.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using JetBrains.Util;

namespace JetBrains.Interop.WinApi.Declarations.Structures
{
  [NoReorder]
  [StructLayout(LayoutKind.Sequential)]
  public struct SIZE : IEquatable<SIZE>
  {
    public int cx;
    public int cy;

    public SIZE(int CX, int CY)
    {
      cx = CX;
      cy = CY;
    }

    public SIZE(Size size)
    {
      cx = size.Width;
      cy = size.Height;
    }

    public bool Equals(SIZE other)
    {
      return other.cx == cx && other.cy == cy;
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      // A boxed Size with the same values still fails this check, so Equals(object) returns false
      // for it.
      if (!(obj is SIZE)) return false;
      return Equals((SIZE)obj);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // Unchecked lets the multiply wrap instead of throwing; for example cx=2, cy=5 gives 794 ^
        // 5 = 799.
        return (cx * 397) ^ cy;
      }
    }

    public static bool operator ==(SIZE left, SIZE right)
    {
      return left.Equals(right);
    }

    public static bool operator !=(SIZE left, SIZE right)
    {
      return !left.Equals(right);
    }

    public override string ToString()
    {
      return new Size(cx, cy).ToString();
    }

    public static implicit operator Size(SIZE sz)
    {
      return new Size(sz.cx, sz.cy);
    }

    public static implicit operator SIZE(Size size)
    {
      return new SIZE(size);
    }
  }
}
