/*
 * Represents an upper bound on width and height, where int.MaxValue in both dimensions means no
 * limit. The bounds are set only in the constructors, sizes are checked against them with
 * Satisfies, and explicit casts convert to and from System.Drawing.Size.
 */
using System.Drawing;

namespace JetBrains.CommonControls
{
  public class SizeConstraint
  {
    /// <summary>
    /// Both bounds are int.MaxValue, so IsEmpty is true and Satisfies accepts any size.
    /// </summary>
    public static readonly SizeConstraint Empty = new SizeConstraint(int.MaxValue, int.MaxValue);

    private int myMaxWidth;
    private int myMaxHeight;

    public SizeConstraint(Size size) : this(size.Width, size.Height)
    {
    }

    public SizeConstraint(int maxWidth, int maxHeight)
    {
      myMaxWidth = maxWidth;
      myMaxHeight = maxHeight;
    }

    public int MaxWidth
    {
      get { return myMaxWidth; }
    }

    public int MaxHeight
    {
      get { return myMaxHeight; }
    }

    public bool IsEmpty
    {
      // Only both bounds unlimited counts as empty; a single finite bound makes the constraint
      // non-empty.
      get { return myMaxWidth == int.MaxValue && myMaxHeight == int.MaxValue; }
    }

    public Size ConstrainingSize
    {
      get { return new Size(myMaxWidth, myMaxHeight); }
    }

    /// <summary>
    /// Bounds are inclusive: with limits 100×50, a size of 100×50 passes while 100×60 fails on
    /// height.
    /// </summary>
    public bool Satisfies(Size size)
    {
      if (size.Width > myMaxWidth)
        return false;

      if (size.Height > myMaxHeight)
        return false;

      return true;
    }
    
    public override bool Equals(object obj)
    {
      var constraint = obj as SizeConstraint;
      if (constraint == null)
        return false;

      return constraint.myMaxHeight == myMaxHeight && constraint.myMaxWidth == myMaxWidth;
    }
    
    public override int GetHashCode()
    {
      // Combines both bounds so equal constraints hash alike, e.g. width 10 and height 20 give
      // 20*29+10 = 590.
      return myMaxHeight * 29 + myMaxWidth;
    }
    
    public static explicit operator Size (SizeConstraint constraint)
    {
      return constraint.ConstrainingSize;
    }
    
    public static explicit operator SizeConstraint(Size size)
    {
      return new SizeConstraint(size);
    }
  }
}
