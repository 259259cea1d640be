/*
 * Packs a horizontal and a vertical Anchoring value into one int, with the horizontal value in the
 * low 4 bits and the vertical one in the next 4. The Horizontal and Vertical properties read and
 * replace one half through masks and leave the other half as it is. Equality, hashing and both int
 * conversions work on the raw Value, so two instances are equal exactly when their ints are. The
 * static candidate lists are built on first read and cached in static fields, so every caller
 * afterwards gets the same mutable array.
 */
using System;

namespace JetBrains.UI
{
  /// <summary>
  /// Possible two-dimentional combinations of values of <see cref="Anchoring">anchoring</see>.
  /// Range of values for this structure is defined by fields Horizontal and Vertical which occupy
  /// respecively 4 least and most significant bits of <see cref="Value"/> (each can take values of [0..15]).
  /// </summary>
  public struct Anchoring2D
  {
    /// <summary>
    /// With 4 bits per dimension, DimMask is 15 (0x0F), the horizontal shift is 0 and the vertical
    /// shift is 4.
    /// </summary>
    public const int BitsPerDim = 4,
                     DimMask    = (1 << BitsPerDim) - 1,
                     HorizontalShift = 0 * BitsPerDim,
                     VerticalShift = 1 * BitsPerDim;

    /// <summary>
    /// These give 0x0F for the horizontal half and 0xF0 for the vertical half.
    /// </summary>
    public const int HorizontalMask = DimMask << HorizontalShift,
                     VerticalMask   = DimMask << VerticalShift;

    #region Mostly used instances

    /// <summary>
    /// Value 0 puts Anchoring value 0 in both halves, and ToString prints it as NotSet.
    /// </summary>
    public static readonly Anchoring2D
      Empty = new Anchoring2D(0);

    // Top -aligned points
    public static Anchoring2D[] AnchorTop {
      get {
        // Built on the first read and kept in myAnchorTop. Later reads return that same array, so
        // changing its elements changes what every later caller sees.
        return myAnchorTop ?? (
          myAnchorTop = new []
            {
              new Anchoring2D(Anchoring.NearWithin,   Anchoring.NearWithout),
              new Anchoring2D(Anchoring.MiddleWithin, Anchoring.NearWithout),
              new Anchoring2D(Anchoring.FarWithin,    Anchoring.NearWithout),

              new Anchoring2D(Anchoring.NearWithout, Anchoring.NearWithin),
              new Anchoring2D(Anchoring.FarWithout,  Anchoring.NearWithin),

              new Anchoring2D(Anchoring.NearWithout,   Anchoring.MiddleWithin),
              new Anchoring2D(Anchoring.FarWithout,    Anchoring.MiddleWithin),

              new Anchoring2D(Anchoring.NearWithout, Anchoring.FarWithin),
              new Anchoring2D(Anchoring.FarWithout,  Anchoring.FarWithin),

              new Anchoring2D(Anchoring.NearWithin,   Anchoring.FarWithout),
              new Anchoring2D(Anchoring.MiddleWithin, Anchoring.FarWithout),
              new Anchoring2D(Anchoring.FarWithin,    Anchoring.FarWithout),
            });
      }
    }

    /// <summary> Bottom or top aligned points </summary>
    public static Anchoring2D[] AnchorTopOrBottom {
      get {
        // The same lazy caching. Each horizontal or vertical position appears twice in a row,
        // first with NearWithout and then with FarWithout on the other axis.
        return myAnchorTopOrBottom ?? (
          myAnchorTopOrBottom = new []
            {
              new Anchoring2D(Anchoring.NearWithin,   Anchoring.NearWithout),
              new Anchoring2D(Anchoring.NearWithin,   Anchoring.FarWithout),

              new Anchoring2D(Anchoring.FarWithin,    Anchoring.NearWithout),
              new Anchoring2D(Anchoring.FarWithin,    Anchoring.FarWithout),

              new Anchoring2D(Anchoring.MiddleWithin, Anchoring.NearWithout),
              new Anchoring2D(Anchoring.MiddleWithin, Anchoring.FarWithout),

              new Anchoring2D(Anchoring.NearWithout, Anchoring.NearWithin),
              new Anchoring2D(Anchoring.FarWithout,  Anchoring.NearWithin),

              new Anchoring2D(Anchoring.NearWithout, Anchoring.FarWithin),
              new Anchoring2D(Anchoring.FarWithout,  Anchoring.FarWithin),

              new Anchoring2D(Anchoring.NearWithout,   Anchoring.MiddleWithin),
              new Anchoring2D(Anchoring.FarWithout,    Anchoring.MiddleWithin),
            });
      }
    }

    /// <summary> Left or right aligned points </summary>
    public static Anchoring2D[] AnchorLeftOrRightOnly {
      get {
        // Only two entries, both vertically MiddleWithin, with FarWithout listed before
        // NearWithout horizontally.
        return myAnchorLeftOrRightOnly ?? (
          myAnchorLeftOrRightOnly = new []
            {
              new Anchoring2D(Anchoring.FarWithout,  Anchoring.MiddleWithin),
              new Anchoring2D(Anchoring.NearWithout, Anchoring.MiddleWithin),
            });
      }
    }

    /// <summary> Bottom or top aligned points </summary>
    public static Anchoring2D[] AnchorBottomOrTop {
      get {
        // Holds the same twelve entries as AnchorTopOrBottom, but with each adjacent pair swapped
        // so that the FarWithout variant comes first. For example, (NearWithin, FarWithout) comes
        // before (NearWithin, NearWithout).
        return myAnchorBottomOrTop ?? (
          myAnchorBottomOrTop = new []
            {
              new Anchoring2D(Anchoring.NearWithin,   Anchoring.FarWithout),
              new Anchoring2D(Anchoring.NearWithin,   Anchoring.NearWithout),

              new Anchoring2D(Anchoring.FarWithin,    Anchoring.FarWithout),
              new Anchoring2D(Anchoring.FarWithin,    Anchoring.NearWithout),

              new Anchoring2D(Anchoring.MiddleWithin,   Anchoring.FarWithout),
              new Anchoring2D(Anchoring.MiddleWithin, Anchoring.NearWithout),

              new Anchoring2D(Anchoring.FarWithout, Anchoring.NearWithin),
              new Anchoring2D(Anchoring.NearWithout,  Anchoring.NearWithin),

              new Anchoring2D(Anchoring.FarWithout,  Anchoring.FarWithin),
              new Anchoring2D(Anchoring.NearWithout, Anchoring.FarWithin),

              new Anchoring2D(Anchoring.FarWithout,    Anchoring.MiddleWithin),
              new Anchoring2D(Anchoring.NearWithout, Anchoring.MiddleWithin),
            });
      }
    }

    /// <summary> Left or right aligned points </summary>
    public static Anchoring2D[] AnchorAside {
      get {
        // Holds the two AnchorLeftOrRightOnly entries followed by two that are horizontally
        // MiddleWithin and vertically FarWithout, then NearWithout.
        return myAnchorAside ?? (
          myAnchorAside = new []
            {
              new Anchoring2D(Anchoring.FarWithout, Anchoring.MiddleWithin),
              new Anchoring2D(Anchoring.NearWithout, Anchoring.MiddleWithin),

              new Anchoring2D(Anchoring.MiddleWithin, Anchoring.FarWithout),
              new Anchoring2D(Anchoring.MiddleWithin, Anchoring.NearWithout),
            });
      }
    }    

    /// <summary>
    /// Null until the matching property is first read.
    /// </summary>
    private static Anchoring2D[]
      myAnchorTop, myAnchorTopOrBottom, myAnchorLeftOrRightOnly, myAnchorBottomOrTop, myAnchorAside;

    #endregion

    /// <summary> Underlying integer value: least 4 bits keep horizontal anchoring, which is Anchoring,
    /// next 4 bits keep vertical anchoring, which is also Anchoring.
    /// Thus 16 variants for each direction, 256 variants total. </summary>
    public int Value;

    /// <summary>
    /// Stores the int unmasked, so bits above the low 8 are kept in Value and take part in
    /// equality, yet both getters ignore them.
    /// </summary>
    public Anchoring2D(int value)
    {
      Value = value;
    }

    public Anchoring2D(Anchoring horizontal, Anchoring vertical)
    {
      // A struct constructor has to assign every field before it can call the property setters.
      Value = 0;
      Horizontal = horizontal;
      Vertical = vertical;
    }

    /// <summary> Designators for horizontal alignment </summary>
    public Anchoring Horizontal {
      get { return (Anchoring) (Value & DimMask); }

      set {
        // Clears the low 4 bits and ORs in the new value masked to 4 bits. For example, Value 0x35
        // set to horizontal 7 becomes 0x37.
        Value = (Value & ~DimMask) | ((int) value & DimMask);
      }
    }

    /// <summary> Designators for vertical alignment </summary>
    public Anchoring Vertical {
      // For example, Value 0x37 masked to 0x30 and shifted right by 4 gives vertical 3.
      get { return (Anchoring) ((Value & VerticalMask) >> BitsPerDim); }

      set {
        // The shift binds tighter than the OR, so the new value is masked to 4 bits and moved to
        // bits 4 to 7. For example, 0x37 set to vertical 2 becomes 0x07 | 0x20 = 0x27.
        Value = (Value & ~VerticalMask) | ((int) value & DimMask) << BitsPerDim;
      }
    }

    /// <summary>
    /// True only when both halves are one of NearWithin, MiddleWithin or FarWithin.
    /// </summary>
    public bool IsInside
    {
      get
      {
        Anchoring anch = Horizontal;
        if (anch != Anchoring.NearWithin && anch != Anchoring.MiddleWithin && anch != Anchoring.FarWithin)
          return false;
        anch = Vertical;
        if (anch != Anchoring.NearWithin && anch != Anchoring.MiddleWithin && anch != Anchoring.FarWithin)
          return false;
        return true;
      }
    }

    /// <summary>
    /// The Middle values count as neither far nor near.
    /// </summary>
    public static bool IsFar(Anchoring anchoring)
    {
      return anchoring == Anchoring.FarWithin || anchoring == Anchoring.FarWithout;
    }

    public static bool IsNear(Anchoring anchoring)
    {
      return anchoring == Anchoring.NearWithin || anchoring == Anchoring.NearWithout;
    }

    /// <summary>
    /// Wraps this value in a one-element array, the same shape as the static lists.
    /// </summary>
    public Anchoring2D[] ToArray()
    {
      return new[] { this };
    }

    #region Implementation of Object

    /// <summary>
    /// A non-Anchoring2D argument, null included, is unequal. Otherwise only the raw ints are
    /// compared.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (!(obj is Anchoring2D)) return false;
      var a = (Anchoring2D) obj;
      return Value == a.Value;
    }

    /// <summary>
    /// Returning Value keeps the hash consistent with Equals and ==.
    /// </summary>
    public override int GetHashCode()
    {
      return Value;
    }

    public override string ToString()
    {
      // Value 0 prints as NotSet, and anything else prints the enum names of both halves.
      if (Value == 0) return "(NotSet)";
      return "(" + Horizontal + ", " + Vertical + ")";
    }

    #endregion

    #region Operators

    /// <summary>
    /// Compares raw Value, the same rule as Equals.
    /// </summary>
    public static bool operator ==(Anchoring2D α, Anchoring2D β)
    {
      return α.Value == β.Value;
    }

    public static implicit operator int(Anchoring2D anchoring)
    {
      return anchoring.Value;
    }

    /// <summary>
    /// Any int converts with no range check. For example, 0x12 becomes horizontal 2 and vertical 1.
    /// </summary>
    public static implicit operator Anchoring2D(int value)
    {
      return new Anchoring2D(value);
    }

    public static bool operator !=(Anchoring2D ξ, Anchoring2D η)
    {
      return ξ.Value != η.Value;
    }

    #endregion
  }
}
