/*
 * Geometry helpers for two families of types: System.Drawing integer Rectangle, Size and Point,
 * and WPF double Rect, Size and Point. Several operations share a few primitives.
 * FromLtrbNonnegative turns crossed edges into a zero-extent edge at their midpoint, so deflating,
 * inflating, clipping and uniting never produce negative extents. The Size factories turn any
 * non-positive dimension into an empty size, and Min, Max and stacking inherit that rule. Dock and
 * Attach update a ref rectangle so that repeated calls carve space out of a region or grow it,
 * while their by-value overloads drop that update. No state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.UI;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;

namespace JetBrains.Util
{
  /// <summary>
  /// Holds only static extension and factory methods plus a nested comparer; every method works on
  /// value copies unless it takes a ref parameter.
  /// </summary>
  public static class Rects
  {
    /// <summary>
    /// Both dimensions are Int32.MaxValue, so IsInfinite is true for this size and MaxValuesToZeros
    /// turns it into (0,0).
    /// </summary>
    public static Size MaxSize { get { return new Size(Int32.MaxValue, Int32.MaxValue); } }
    /// <summary>
    /// Takes the larger of the absolute width and height, so (-7, 3) gives 7.
    /// </summary>
    public static int AbsMaximum(this Size size) { return Math.Max(Math.Abs(size.Width), Math.Abs(size.Height)); }

    /// <summary>
    /// Keeps the source size and moves its top-left so the centers coincide; a 10x4 source in a
    /// 20x10 bounds at (0,0) lands at (5,3), and a source wider than bounds gets a negative offset
    /// and sticks out on both sides.
    /// </summary>
    public static Rectangle AlignCenter(Rectangle source, Rectangle bounds) { return new Rectangle(bounds.Location + new Size((bounds.Width - source.Width) / 2, (bounds.Height - source.Height) / 2), source.Size); }
    /// <summary>
    /// Shrinks the source to fit the bounds and then slides it the least distance needed to lie
    /// inside, keeping it as close to its old place as possible.
    /// </summary>
    public static Rect AlignWithin(this Rect source, Rect bounds)
    {
      source.AssertIsReal("The source rectangle must be real.");
      // Bounds infinite in both directions impose no limit, so the source is returned unchanged;
      // bounds infinite in only one direction still fail the next assertion with an
      // InvalidOperationException.
      if (NumberUtil.IsPositiveInfinity(bounds.Width) && NumberUtil.IsPositiveInfinity(bounds.Height))
        return source;
      bounds.AssertIsReal("The bounding rectangle must be real or infinite.");

      // Shrinking comes before shifting so that after a left-edge shift the right edge cannot pass
      // bounds.Right, which lets the four checks below each fire independently without undoing one
      // another.
      if (source.Width > bounds.Width || source.Height > bounds.Height)
        source.Size = new System.Windows.Size(Math.Min(source.Width, bounds.Width), Math.Min(source.Height, bounds.Height));

      // Example: bounds (0,0,100,100) and source (90,-10,30,20); the right edge 120 moves the
      // source left by 20 to x 70, and the top -10 moves it down by 10, giving (70,0,30,20).
      if (source.Left < bounds.Left) source.Offset(bounds.Left - source.Left, 0);
      if (source.Right > bounds.Right) source.Offset(bounds.Right - source.Right, 0);
      if (source.Top < bounds.Top) source.Offset(0, bounds.Top - source.Top);
      if (source.Bottom > bounds.Bottom) source.Offset(0, bounds.Bottom - source.Bottom);

      return source;
    }
    /// <summary>
    /// Same centering as the Rectangle overload but in doubles, so odd differences split exactly
    /// rather than being truncated.
    /// </summary>
    public static Rect AlignCenter(Rect source, Rect bounds) { return new Rect(bounds.Location + new Vector((bounds.Width - source.Width) / 2, (bounds.Height - source.Height) / 2), source.Size); }
    /// <summary>
    /// Same arithmetic as AlignCenter(Rectangle, Rectangle) with the size given directly; the
    /// result is not cropped to the bounds.
    /// </summary>
    public static Rectangle AlignCenter(this Size source, Rectangle bounds)
    {
      return new Rectangle( // overflow of centering calculated rectangle and source means chopping off
        bounds.Location + new Size((bounds.Width - source.Width) / 2, (bounds.Height - source.Height) / 2),
        source);
    }
    /// <summary>
    /// Double version of the size-based centering; a source larger than bounds yields a negative
    /// offset and a result that extends past the bounds.
    /// </summary>
    public static Rect AlignCenter(System.Windows.Size source, Rect bounds)
    {
      return new Rect( // overflow of centering calculated rectangle and source means chopping off
        bounds.Location + new Vector((bounds.Width - source.Width) / 2, (bounds.Height - source.Height) / 2),
        source);
    }

    /// <summary>
    /// Uses only the source size; the source location is ignored.
    /// </summary>
    public static Rectangle AlignCenterAndCrop(Rectangle source, Rectangle bounds) { return AlignCenterAndCrop(source.Size, bounds); }
    /// <summary>
    /// Clamps each dimension to the bounds before centering, so the result always lies within
    /// bounds when bounds has positive size.
    /// </summary>
    public static Rectangle AlignCenterAndCrop(this Size source, Rectangle bounds)
    {
      // Min goes through the Size factory, so a source with a non-positive dimension becomes (0,0)
      // and is placed at the bounds center; example: 30x8 in 20x10 at (0,0) becomes 20x8 at (0,1).
      source = Min(source, bounds.Size); // cropping overflows too.
      return new Rectangle(
        bounds.Location + new Size((bounds.Width - source.Width) / 2, (bounds.Height - source.Height) / 2),
        source);
    }

    /// <summary>
    /// Both overloads drop the source location and center only its size.
    /// </summary>
    public static Rectangle AlignCenterAndDownscale(Rectangle source, Rectangle bounds) { return AlignCenterAndDownscale(source.Size, bounds); }
    public static Rect AlignCenterAndDownscale(Rect source, Rect bounds) { return AlignCenterAndDownscale(source.Size, bounds); }
    /// <summary>
    /// After clamping with Min, a source equal to the bounds returns the bounds itself, and one
    /// that fits is centered at its clamped size.
    /// </summary>
    public static Rectangle AlignCenterAndDownscale(this Size source, Rectangle bounds)
    {
      // Example: a 40x10 source in 20x20 bounds at (0,0) is clamped to 20x10 and then centered at
      // (0,5) by the branch below.
      source = Min(source, bounds.Size); // cropping overflows too.
      // Returning bounds directly keeps its exact location and size without recomputing the
      // offset.
      if (bounds.Width == source.Width && bounds.Height == source.Height)
        return bounds;
      if (bounds.Width >= source.Width && bounds.Height >= source.Height)
        return new Rectangle(
          bounds.Location + new Size((bounds.Width - source.Width) / 2, (bounds.Height - source.Height) / 2),
          source);

      var σ = source;
      var downscaleRatio = Math.Min(1f * bounds.Width / σ.Width, 1f * bounds.Height / σ.Height);
      σ.Width = (int)(σ.Width * downscaleRatio);
      σ.Height = (int)(σ.Height * downscaleRatio);
      return new Rectangle(
        bounds.Location + new Size((bounds.Width - σ.Width) / 2, (bounds.Height - σ.Height) / 2),
        σ);
    }
    /// <summary>
    /// Double counterpart: clamps with the double Min, returns bounds when sizes match and
    /// otherwise centers the clamped size.
    /// </summary>
    public static Rect AlignCenterAndDownscale(System.Windows.Size source, Rect bounds)
    {
      source = Min(source, bounds.Size); // cropping overflows too.
      // Double.Epsilon is the smallest positive double, so this test passes only when the
      // differences are exactly zero.
      if (Math.Abs(bounds.Width - source.Width) < Double.Epsilon && Math.Abs(bounds.Height - source.Height) < Double.Epsilon)
        return bounds;
      if (bounds.Width >= source.Width && bounds.Height >= source.Height)
        return new Rect(
          bounds.Location + new Vector((bounds.Width - source.Width) / 2, (bounds.Height - source.Height) / 2),
          source);
      var σ = source;
      var downscaleRatio = Math.Min((float)bounds.Width / σ.Width, (float)bounds.Height / σ.Height);
      σ.Width = (int)(σ.Width * downscaleRatio);
      σ.Height = (int)(σ.Height * downscaleRatio);
      return new Rect(
        bounds.Location + new Vector((bounds.Width - σ.Width) / 2, (bounds.Height - σ.Height) / 2),
        σ);
    }

    /// <summary>
    /// Turns one thickness into a square size; negative values are rejected here before the Size
    /// overload checks again.
    /// </summary>
    public static Rectangle Attach(ref Rectangle anchor, DockStyle dockstyle, int size)
    {
      if (size < 0) throw new ArgumentOutOfRangeException("size", size, "The size must be non-negative.");
      return Attach(ref anchor, dockstyle, new Size(size, size));
    }
    /// <summary>
    /// Builds a strip of the given thickness just outside one side of the anchor, matching the
    /// anchor's length on that side, then widens the anchor to include it.
    /// </summary>
    public static Rectangle Attach(ref Rectangle anchor, DockStyle dockstyle, Size size)
    {
      if (!size.IsNormalized()) throw new ArgumentOutOfRangeException("size", size, "The size dimensions must be non-negative.");
      // A collapsed anchor leaves the ref anchor untouched and yields an empty rectangle at its
      // location.
      if (anchor.IsCollapsed()) return new Rectangle(anchor.Location, System.Drawing.Size.Empty);// get no satisfaction if the anchor is not directly accessible by the user.
      Rectangle result;
      // Only the four edge styles have a meaning here; None, Fill and unknown values all throw.
      switch (dockstyle)
      {
        case DockStyle.None: throw new ArgumentOutOfRangeException("dockstyle", dockstyle, "Don't know how to “none”-attach.");
        // Example: anchor (10,10,50,20) with Top and height 5 gives strip (10,5,50,5); the union
        // then turns the anchor into (10,5,50,25).
        case DockStyle.Top: result = new Rectangle(anchor.Location - new Size(0, size.Height), new Size(anchor.Width, size.Height)); break;
        case DockStyle.Bottom: result = new Rectangle(anchor.Location + new Size(0, anchor.Height), new Size(anchor.Width, size.Height)); break;
        case DockStyle.Left: result = new Rectangle(anchor.Location - new Size(size.Width, 0), new Size(size.Width, anchor.Height)); break;
        case DockStyle.Right: result = new Rectangle(anchor.Location + new Size(anchor.Width, 0), new Size(size.Width, anchor.Height)); break;
        case DockStyle.Fill: throw new ArgumentOutOfRangeException("dockstyle", dockstyle, "Don't know how to “fill”-attach.");
        default: throw new ArgumentOutOfRangeException("dockstyle");
      }
      // The union is stored back through ref, so a second Attach on the same side stacks its strip
      // beyond the first one.
      anchor = Unite(anchor, result);
      return result;
    }
    /// <summary>
    /// These overloads receive the anchor by value, so only the strip is returned and the caller's
    /// rectangle is not grown.
    /// </summary>
    public static Rectangle Attach(this Rectangle anchor, DockStyle dockstyle, int size) { return Attach(ref anchor, dockstyle, size); }
    public static Rectangle Attach(Rectangle anchor, DockStyle dockstyle, Size size) { return Attach(ref anchor, dockstyle, size); }

    /// <summary>
    /// Clamps every edge of the source into the bounds separately instead of intersecting, so a
    /// source wholly outside still yields a zero-width or zero-height rectangle on the nearest
    /// bounds edge.
    /// </summary>
    public static Rectangle ClipSmart(Rectangle source, Rectangle bounds)
    {
      source = source.Normalize();
      bounds = bounds.Normalize(); // just in case...
      // Each edge is clamped to the range bounds.Left to bounds.Right; example: source
      // (150,10,20,20) in bounds (0,0,100,100) gives left and right both 100, so the result is
      // (100,10,0,20), whereas Rectangle.Intersect would give Rectangle.Empty.
      var left = source.Left > bounds.Left ? (source.Left < bounds.Right ? source.Left : bounds.Right) : bounds.Left;
      var right = source.Right > bounds.Left ? (source.Right < bounds.Right ? source.Right : bounds.Right) : bounds.Left;
      var top = source.Top > bounds.Top ? (source.Top < bounds.Bottom ? source.Top : bounds.Bottom) : bounds.Top;
      var bottom = source.Bottom > bounds.Top ? (source.Bottom < bounds.Bottom ? source.Bottom : bounds.Bottom) : bounds.Top;
      // Clamped edges can never cross, so FromLtrbNonnegative here only assembles the rectangle.
      return FromLtrbNonnegative(left, top, right, bottom);
    }
    /// <summary>
    /// Same edge clamping in doubles; Normalize asserts that both rectangles are real, so NaN or
    /// infinite input throws an InvalidOperationException.
    /// </summary>
    public static Rect ClipSmart(this Rect source, Rect bounds)
    {
      source = source.Normalize();
      bounds = bounds.Normalize(); // just in case...
      var left = source.Left > bounds.Left ? (source.Left < bounds.Right ? source.Left : bounds.Right) : bounds.Left;
      var right = source.Right > bounds.Left ? (source.Right < bounds.Right ? source.Right : bounds.Right) : bounds.Left;
      var top = source.Top > bounds.Top ? (source.Top < bounds.Bottom ? source.Top : bounds.Bottom) : bounds.Top;
      var bottom = source.Bottom > bounds.Top ? (source.Bottom < bounds.Bottom ? source.Bottom : bounds.Bottom) : bounds.Top;
      return FromLtrbNonnegative(left, top, right, bottom);
    }

    /// <summary>
    /// Picks one point per axis from the rectangle according to the anchoring, using Right - 1 and
    /// Bottom - 1 as the last pixel inside.
    /// </summary>
    public static Point Collapse(this Rectangle rectangle, Anchoring2D how)
    {
      rectangle = rectangle.Normalize();
      // Example: rect (10,20,6,4) with middle anchoring on both axes gives x (10+15)/2 = 12 and y
      // (20+23)/2 = 21; FarWithout on x gives 16, the column just past the right edge.
      return new Point(
        Collapse_Linear(rectangle.Left, rectangle.Right - 1, how.Horizontal),
        Collapse_Linear(rectangle.Top, rectangle.Bottom - 1, how.Vertical));
    }
    /// <summary>
    /// Applies the same minus-one arithmetic to doubles, so FarWithin is one unit short of Right
    /// rather than equal to it.
    /// </summary>
    public static System.Windows.Point Collapse(this Rect rectangle, Anchoring2D how)
    {
      rectangle = rectangle.Normalize();
      return new System.Windows.Point(
        Collapse_Linear(rectangle.Left, rectangle.Right - 1, how.Horizontal),
        Collapse_Linear(rectangle.Top, rectangle.Bottom - 1, how.Vertical));
    }

    /// <summary>
    /// Clamps each dimension into the range 0 to limit; the limit itself must be non-negative or
    /// the call throws.
    /// </summary>
    [Pure]
    public static Size Constrain(this Size source, Size limit)
    {
      if (!limit.IsNormalized()) throw new ArgumentOutOfRangeException("limit", limit, "The limiting size must be normalized.");
      var σ = System.Drawing.Size.Empty;
      // Example: source (-5, 300) with limit (100, 200) gives (0, 200); negative values go to 0
      // rather than to the limit.
      σ.Width = source.Width >= 0 ? (source.Width <= limit.Width ? source.Width : limit.Width) : 0;
      σ.Height = source.Height >= 0 ? (source.Height <= limit.Height ? source.Height : limit.Height) : 0;
      return σ;
    }
    /// <summary>
    /// Double version; IsNormalized also rejects a NaN limit, and a NaN source dimension fails both
    /// comparisons and becomes 0.
    /// </summary>
    public static System.Windows.Size Constrain(this System.Windows.Size source, System.Windows.Size limit)
    {
      if (!limit.IsNormalized()) throw new ArgumentOutOfRangeException("limit", limit, "The limiting size must be normalized.");
      return new System.Windows.Size
      {
        Width = source.Width >= 0 ? (source.Width <= limit.Width ? source.Width : limit.Width) : 0,
        Height = source.Height >= 0 ? (source.Height <= limit.Height ? source.Height : limit.Height) : 0
      };
    }

    /// <summary>
    /// Moves each edge inward by its own amount; if two edges pass each other FromLtrbNonnegative
    /// puts both at their midpoint, so (0,0,10,10) deflated by width 6 on each side becomes a
    /// zero-width rectangle at x 5.
    /// </summary>
    public static Rectangle Deflate(this Rectangle source, int left, int top, int right, int bottom) { return FromLtrbNonnegative(source.Left + left, source.Top + top, source.Right - right, source.Bottom - bottom); }
    public static Rectangle Deflate(this Rectangle source, Size size) { return FromLtrbNonnegative(source.Left + size.Width, source.Top + size.Height, source.Right - size.Width, source.Bottom - size.Height); }
    public static Rect Deflate(this Rect source, System.Windows.Size size) { return FromLtrbNonnegative(source.Left + size.Width, source.Top + size.Height, source.Right - size.Width, source.Bottom - size.Height); }

    /// <summary>
    /// Padding and Thickness supply four separate edge amounts; crossing edges collapse the same
    /// way as in the other Deflate overloads.
    /// </summary>
    public static Rectangle Deflate(this Rectangle source, Padding padding) { return FromLtrbNonnegative(source.Left + padding.Left, source.Top + padding.Top, source.Right - padding.Right, source.Bottom - padding.Bottom); }
    public static Rect Deflate(this Rect source, Thickness thickness) { return FromLtrbNonnegative(source.Left + thickness.Left, source.Top + thickness.Top, source.Right - thickness.Right, source.Bottom - thickness.Bottom); }

    /// <summary>
    /// Turns a single thickness into a square size for the size-based Dock after rejecting
    /// negatives.
    /// </summary>
    public static Rectangle Dock(ref Rectangle space, DockStyle dockstyle, int size)
    {
      if (size < 0) throw new ArgumentOutOfRangeException("size", size, "The size must be non-negative.");
      return Dock(ref space, dockstyle, new Size(size, size));
    }
    /// <summary>
    /// Checks the double thickness for sign and for NaN or infinity before building the square
    /// size.
    /// </summary>
    public static Rect Dock(ref Rect space, Dock? dock, double size)
    {
      if (size < 0) throw new ArgumentOutOfRangeException("size", size, "The size must be non-negative.");
      if (NumberUtil.IsNanOrInf(size)) throw new ArgumentOutOfRangeException("size", size, "The size must be a valid finite number.");
      return Dock(ref space, dock, new System.Windows.Size(size, size));
    }

    /// <summary>
    /// Cuts a strip of the requested thickness off one side of the ref space and shrinks the space
    /// to what is left, so successive calls lay out panels edge by edge.
    /// </summary>
    public static Rectangle Dock(ref Rectangle space, DockStyle dockstyle, Size size)
    {
      if (!size.IsNormalized()) throw new ArgumentOutOfRangeException("size", size, "The size dimensions must be non-negative.");
      // A space with a non-positive dimension is returned as-is and an empty rectangle at its
      // location comes back.
      if (space.Height <= 0 || space.Width <= 0)
        return new Rectangle(space.Location, System.Drawing.Size.Empty); // cannot dock into spaceless space.

      // if asking for too much clip off to size. Throw exception if asking for negative size.
      size = new Size(Math.Min(size.Width, space.Width), Math.Min(size.Height, space.Height));

      Rectangle result;
      // Example: space (0,0,100,50) docked Left with width 30 returns (0,0,30,50) and leaves space
      // (30,0,70,50); a request of 150 is first clipped to 100, leaving a zero-width space.
      switch (dockstyle)
      {
        // For Bottom and Right the space shrinks first, and the strip is placed just past its new
        // far edge; for Left and Top the strip is built from the old location before the space
        // moves.
        case DockStyle.Bottom:
          space.Height -= size.Height;
          return new Rectangle(space.Location + new Size(0, space.Height), new Size(space.Width, size.Height));
        // Fill hands over the whole remaining space and leaves it with its location but an empty
        // size, so later docks return empty rectangles.
        case DockStyle.Fill:
          result = space;
          space.Size = System.Drawing.Size.Empty;
          return result;
        case DockStyle.Left:
          result = new Rectangle(space.Location, new Size(size.Width, space.Height));
          space.Width -= size.Width;
          space.X += size.Width;
          return result;
        case DockStyle.None: throw new ArgumentOutOfRangeException("dockstyle", dockstyle, "Don't know how to “None”-dock.");
        case DockStyle.Right:
          space.Width -= size.Width;
          return new Rectangle(space.Location + new Size(space.Width, 0), new Size(size.Width, space.Height));
        case DockStyle.Top:
          result = new Rectangle(space.Location, new Size(space.Width, size.Height));
          space.Height -= size.Height;
          space.Y += size.Height;
          return result;
        default: throw new ArgumentOutOfRangeException("dockstyle");
      }
    }
    /// <summary>
    /// The WPF counterpart treats a null dock as fill; the space must be finite because its edges
    /// are moved by arithmetic.
    /// </summary>
    public static Rect Dock(ref Rect space, Dock? dock, System.Windows.Size size)
    {
      if (!size.IsNormalized()) throw new ArgumentOutOfRangeException("size", size, "The size dimensions must be non-negative.");
      if (space.IsNanOrInf()) throw new ArgumentOutOfRangeException("space", space, "The space must be a valid finite space.");
      if (space.Height <= 0 || space.Width <= 0)
        return new Rect(space.Location, new System.Windows.Size()); // cannot dock into spaceless space.

      // if asking for too much clip off to size. Throw exception if asking for negative size.
      size = new System.Windows.Size(Math.Min(size.Width, space.Width), Math.Min(size.Height, space.Height));

      Rect result;
      // Null plays the role DockStyle.Fill plays in the Rectangle overload: the whole space is
      // returned and it is left with an empty size.
      if (dock == null)
      {
        result = space;
        space.Size = new System.Windows.Size();
        return result;
      }
      switch (dock.Value)
      {
        case System.Windows.Controls.Dock.Left:
          if (NumberUtil.IsNanOrInf(size.Width)) throw new ArgumentOutOfRangeException("size", size, "When docking horizontally, size width must be a valid finite number.");
          result = new Rect(space.Location, new System.Windows.Size(size.Width, space.Height));
          space.Width -= size.Width;
          space.X += size.Width;
          return result;
        case System.Windows.Controls.Dock.Top:
          if (NumberUtil.IsNanOrInf(size.Height)) throw new ArgumentOutOfRangeException("size", size, "When docking vertically, size height must be a valid finite number.");
          result = new Rect(space.Location, new System.Windows.Size(space.Width, size.Height));
          space.Height -= size.Height;
          space.Y += size.Height;
          return result;
        case System.Windows.Controls.Dock.Right:
          if (NumberUtil.IsNanOrInf(size.Width)) throw new ArgumentOutOfRangeException("size", size, "When docking horizontally, size width must be a valid finite number.");
          space.Width -= size.Width;
          return new Rect(space.Location + new Vector(space.Width, 0), new System.Windows.Size(size.Width, space.Height));
        case System.Windows.Controls.Dock.Bottom:
          if (NumberUtil.IsNanOrInf(size.Height)) throw new ArgumentOutOfRangeException("size", size, "When docking vertically, size height must be a valid finite number.");
          space.Height -= size.Height;
          return new Rect(space.Location + new Vector(0, space.Height), new System.Windows.Size(space.Width, size.Height));
        default: throw new ArgumentOutOfRangeException("dock");
      }
    }

    /// <summary>
    /// The by-value overloads return the docked strip but discard the shrunk space, so the caller's
    /// rectangle is unchanged.
    /// </summary>
    public static Rectangle Dock(this Rectangle space, DockStyle dockstyle, int size) { return Dock(ref space, dockstyle, size); }
    public static Rect Dock(this Rect space, Dock? dock, double size) { return Dock(ref space, dock, size); }
    public static Rectangle Dock(this Rectangle space, DockStyle dockstyle, Size size) { return Dock(ref space, dockstyle, size); }
    public static Rect Dock(this Rect space, Dock? dock, System.Windows.Size size) { return Dock(ref space, dock, size); }

    /// <summary>
    /// Maps a size with either dimension exactly zero to Size.Empty; negative dimensions are not
    /// zero and pass through unchanged, e.g. (-3,5) stays (-3,5).
    /// </summary>
    public static Size EnsureEmptySize(Size size)
    {
      if (size.Width == 0) return System.Drawing.Size.Empty;
      if (size.Height == 0) return System.Drawing.Size.Empty;
      return !size.IsEmpty ? size : System.Drawing.Size.Empty;
    }

    /// <summary>
    /// Builds a rectangle from edges, collapsing a crossed pair onto the midpoint so width and
    /// height are never negative; example: left 8, right 2 both become 5.
    /// </summary>
    public static Rectangle FromLtrbNonnegative(int left, int top, int right, int bottom)
    {
      // Integer division truncates, so left 7 and right 2 meet at 4.
      if (left > right) left = right = (left + right) / 2;
      if (top > bottom) top = bottom = (top + bottom) / 2;
      return Rectangle.FromLTRB(left, top, right, bottom);
    }
    /// <summary>
    /// Double version; edges collapse onto an exact midpoint, and the Rect is built from its two
    /// corner points.
    /// </summary>
    public static Rect FromLtrbNonnegative(double left, double top, double right, double bottom)
    {
      if (left > right) left = right = (left + right) / 2;
      if (top > bottom) top = bottom = (top + bottom) / 2;
      return new Rect(new System.Windows.Point(left, top), new System.Windows.Point(right, bottom));
    }

    /// <summary>
    /// Splits the rectangle's outer band of thickness dim into four strips arranged in a pinwheel,
    /// so they cover the border exactly once with no overlap.
    /// </summary>
    public static Rectangle[] GetBorder(this Rectangle rect, Size dim)
    {
      // When the rectangle is too narrow or short to hold two strips along an axis, the whole
      // rectangle is returned as the only piece.
      if (rect.Size.IsEmpty || rect.Width < dim.Width * 2 || rect.Height < dim.Height * 2)
        return new[] { rect };

      // Example: rect (0,0,10,10) with dim (2,2) gives top (2,0,8,2), right (8,2,2,8), bottom
      // (0,8,8,2) and left (0,0,2,8); each strip starts where the previous one ends.
      return new[]
        {
          new Rectangle(new Point(rect.Left + dim.Width, rect.Top), new Size(rect.Width - dim.Width, dim.Height)), // top
          new Rectangle(new Point(rect.Right - dim.Width, rect.Top + dim.Height), new Size(dim.Width, rect.Height - dim.Height)), // right
          new Rectangle(new Point(rect.Left, rect.Bottom - dim.Height), new Size(rect.Width - dim.Width, dim.Height)), // bottom
          new Rectangle(new Point(rect.Left, rect.Top), new Size(dim.Width, rect.Height - dim.Height)), // left
        };
    }
    /// <summary>
    /// Integer averaging truncates, so a rectangle spanning 0 to 5 has center 2.
    /// </summary>
    public static Point GetCenter(this Rectangle rect) { return new Point((rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2); }

    /// <summary>
    /// Moves each edge outward by its own amount; negative amounts shrink the rectangle, and edges
    /// that cross collapse to their midpoint.
    /// </summary>
    public static Rectangle Inflate(this Rectangle source, int left, int top, int right, int bottom) { return FromLtrbNonnegative(source.Left - left, source.Top - top, source.Right + right, source.Bottom + bottom); }
    public static Rectangle Inflate(this Rectangle source, Size size) { return FromLtrbNonnegative(source.Left - size.Width, source.Top - size.Height, source.Right + size.Width, source.Bottom + size.Height); }

    public static Rectangle Inflate(this Rectangle source, Padding padding) { return FromLtrbNonnegative(source.Left - padding.Left, source.Top - padding.Top, source.Right + padding.Right, source.Bottom + padding.Bottom); }

    /// <summary>
    /// Any non-positive dimension counts as collapsed, unlike IsEmptyArea, which accepts only exact
    /// zeros.
    /// </summary>
    public static bool IsCollapsed(this Size size) { return size.Width <= 0 || size.Height <= 0; }
    /// <summary>
    /// NaN slips past the less-than-or-equal tests because every comparison with NaN is false, so
    /// it is checked explicitly; positive infinity does not count as collapsed.
    /// </summary>
    public static bool IsCollapsed(this System.Windows.Size size) { return size.IsEmpty || NumberUtil.IsNaN(size.Width) || NumberUtil.IsNegativeInfinity(size.Width) || NumberUtil.IsNaN(size.Height) || NumberUtil.IsNegativeInfinity(size.Height) || size.Width <= 0 || size.Height <= 0; }
    public static bool IsCollapsed(this Rectangle rect) { return rect.Width <= 0 || rect.Height <= 0; }
    public static bool IsCollapsed(this Rect rect) { return rect.Size.IsCollapsed(); }

    /// <summary>
    /// True only when both dimensions already lie between 0 and the limit; a limit with a negative
    /// dimension throws through Constrain.
    /// </summary>
    public static bool IsConstrained(this Size source, Size limit) { return source.Constrain(limit) == source; }
    public static bool IsConstrained(this System.Windows.Size source, System.Windows.Size limit) { return source.Constrain(limit) == source; }

    /// <summary>
    /// Only exact zeros count, so a negative width is not an empty area here even though
    /// IsCollapsed would say it is collapsed.
    /// </summary>
    public static bool IsEmptyArea(this Size size) { return size.Width == 0 || size.Height == 0; }
    public static bool IsEmptyArea(this Rectangle rect) { return rect.Width == 0 || rect.Height == 0; }

    /// <summary>
    /// Any dimension at or above Int32.MaxValue - 16 counts as infinite, so MaxSize qualifies.
    /// </summary>
    public static bool IsInfinite(this Size rect) { return rect.Width >= Int32.MaxValue - 16 || rect.Height >= Int32.MaxValue - 16; }

    public static bool IsNanOrInf(this System.Windows.Point pt) { return NumberUtil.IsNanOrInf(pt.X) || NumberUtil.IsNanOrInf(pt.Y); }
    public static bool IsNanOrInf(this System.Windows.Size size) { return NumberUtil.IsNanOrInf(size.Width) || NumberUtil.IsNanOrInf(size.Height); }
    public static bool IsNanOrInf(this Rect rect) { return NumberUtil.IsNanOrInf(rect.X) || NumberUtil.IsNanOrInf(rect.Y) || NumberUtil.IsNanOrInf(rect.Width) || NumberUtil.IsNanOrInf(rect.Height); }

    /// <summary>
    /// Zero dimensions are accepted; only negative values fail.
    /// </summary>
    public static bool IsNormalized(this Size size) { return size.Width >= 0 && size.Height >= 0; }
    /// <summary>
    /// The double overloads also fail on NaN, because a NaN dimension would otherwise pass neither
    /// test and give no clear answer.
    /// </summary>
    public static bool IsNormalized(this System.Windows.Size size) { return !NumberUtil.IsNaN(size.Width) && !NumberUtil.IsNaN(size.Height) && size.Width >= 0 && size.Height >= 0; }
    public static bool IsNormalized(this Rectangle rect) { return rect.Width >= 0 && rect.Height >= 0; }
    public static bool IsNormalized(this Rect rect) { return !NumberUtil.IsNaN(rect.Width) && !NumberUtil.IsNaN(rect.Height) && rect.Width >= 0 && rect.Height >= 0; }

    /// <summary>
    /// Results go through the Size factory, so a non-positive dimension turns the whole result into
    /// Empty; Max((0,5),(0,3)) gives (0,0), not (0,5).
    /// </summary>
    public static Size Max(this Size α, Size β) { return Size(Math.Max(α.Width, β.Width), Math.Max(α.Height, β.Height)); }
    /// <summary>
    /// Turns each Int32.MaxValue dimension into 0, the reverse of ZerosToMaxValues.
    /// </summary>
    public static Size MaxValuesToZeros(this Size size) { return new Size(size.Width == Int32.MaxValue ? 0 : size.Width, size.Height == Int32.MaxValue ? 0 : size.Height); }
    public static System.Windows.Size Max(System.Windows.Size α, System.Windows.Size β) { return Size(Math.Max(α.Width, β.Width), Math.Max(α.Height, β.Height)); }

    /// <summary>
    /// Also routed through the Size factory: Min((5,-1),(3,4)) yields (3,-1), which becomes (0,0).
    /// </summary>
    public static Size Min(Size α, Size β) { return Size(Math.Min(α.Width, β.Width), Math.Min(α.Height, β.Height)); }
    public static System.Windows.Size Min(System.Windows.Size α, System.Windows.Size β) { return Size(Math.Min(α.Width, β.Width), Math.Min(α.Height, β.Height)); }

    /// <summary>
    /// Subtracts from the default zero size, so (4,-2) becomes (-4,2).
    /// </summary>
    public static Size Negate(this Size size) { return default(Size) - size; }

    /// <summary>
    /// Flips a negative width or height by moving the origin to the other edge, so the same area is
    /// covered; (10,0,-4,5) becomes (6,0,4,5).
    /// </summary>
    public static Rectangle Normalize(this Rectangle rect)
    {
      if (rect.Width < 0)
      {
        rect.X += rect.Width;
        rect.Width = -rect.Width;
      }
      if (rect.Height < 0)
      {
        rect.Y += rect.Height;
        rect.Height = -rect.Height;
      }
      return rect;
    }

    /// <summary>
    /// Asserts that the rectangle holds real numbers first and then applies the same flipping.
    /// </summary>
    public static Rect Normalize(this Rect rect)
    {
      rect.AssertIsReal();
      if (rect.Width < 0)
      {
        rect.X += rect.Width;
        rect.Width = -rect.Width;
      }
      if (rect.Height < 0)
      {
        rect.Y += rect.Height;
        rect.Height = -rect.Height;
      }
      return rect;
    }

    /// <summary>
    /// Unlike the rectangle Normalize, negative dimensions are clamped to 0 rather than flipped.
    /// </summary>
    public static Size Normalize(this Size size) { return new Size(size.Width > 0 ? size.Width : 0, size.Height > 0 ? size.Height : 0); }

    /// <summary>
    /// Moves the rectangle without changing its size; the Point overload treats the point as a
    /// displacement.
    /// </summary>
    public static Rectangle Offset(this Rectangle source, Size offset) { return new Rectangle(source.Location + offset, source.Size); }
    public static Rectangle Offset(this Rectangle source, Point offset) { return new Rectangle(source.Location + (Size)offset, source.Size); }

    /// <summary>
    /// Moves only the bottom edge, keeping the top fixed, by adding the difference to the height.
    /// </summary>
    public static Rectangle SetBottom(this Rectangle source, int bottom)
    {
      var σ = source;
      σ.Height += bottom - source.Bottom;
      return σ;
    }

    public static Rect SetBottom(Rect source, int bottom)
    {
      var σ = source;
      σ.Height += bottom - source.Bottom;
      return σ;
    }

    public static void SetBottom(ref Rectangle source, int bottom) { source.Height += bottom - source.Bottom; }

    /// <summary>
    /// Moves only the left edge and keeps the right edge fixed; example: (10,0,20,5) with left 4
    /// becomes (4,0,26,5), still ending at 30.
    /// </summary>
    public static Rectangle SetLeft(this Rectangle source, int left)
    {
      var σ = source;
      // Width must be adjusted from the old Left before X is set, since setting X first would make
      // the difference zero.
      σ.Width -= left - source.Left;
      σ.X = left;
      return σ;
    }

    /// <summary>
    /// Same order as the copy-returning SetLeft: the width changes while Left still reports the old
    /// value, then X moves.
    /// </summary>
    public static void SetLeft(ref Rectangle source, int left)
    {
      source.Width -= left - source.Left;
      source.X = left;
    }

    /// <summary>
    /// Moves only the right edge by adding the difference to the width.
    /// </summary>
    public static Rectangle SetRight(this Rectangle source, int right)
    {
      var σ = source;
      σ.Width += right - source.Right;
      return σ;
    }

    public static void SetRight(ref Rectangle source, int right) { source.Width += right - source.Right; }

    /// <summary>
    /// Moves only the top edge, keeping the bottom fixed; the height is adjusted from the old Top
    /// before Y is set.
    /// </summary>
    public static Rectangle SetTop(this Rectangle source, int top)
    {
      var σ = source;
      σ.Height -= top - source.Top;
      σ.Y = top;
      return σ;
    }

    /// <summary>
    /// Same as the Rectangle SetTop but on a Rect, with the new top taken as an int.
    /// </summary>
    public static Rect SetTop(Rect source, int top)
    {
      var σ = source;
      σ.Height -= top - source.Top;
      σ.Y = top;
      return σ;
    }

    public static void SetTop(ref Rectangle source, int top)
    {
      source.Height -= top - source.Top;
      source.Y = top;
    }

    /// <summary>
    /// Factory used by Min, Max and stacking: any non-positive dimension yields Size.Empty instead
    /// of a negative or half-empty size.
    /// </summary>
    public static Size Size(int width, int height)
    {
      if (width <= 0 || height <= 0)
        return System.Drawing.Size.Empty;
      return new Size(width, height);
    }

    /// <summary>
    /// Non-positive dimensions give a default size of zero width and height.
    /// </summary>
    public static System.Windows.Size Size(double width, double height)
    {
      if (width <= 0 || height <= 0)
        return new System.Windows.Size();
      var σ = new System.Windows.Size(width, height);
      // NaN passes the comparisons above because they are false for NaN, so IsCollapsed catches it
      // here.
      if (IsCollapsed(σ))
        return new System.Windows.Size();
      return σ;
    }
    public static Size Size(Size size) { return EnsureEmptySize(size); }

    /// <summary>
    /// All four overloads share StackImpl; the params form lets callers list sizes inline.
    /// </summary>
    public static Size StackHorizontally(IEnumerable<Size> sizes, int gap) { return StackImpl(sizes, gap, true); }
    public static Size StackHorizontally(int gap, params Size[] sizes) { return StackImpl(sizes, gap, true); }
    public static Size StackVertically(IEnumerable<Size> sizes, int gap) { return StackImpl(sizes, gap, false); }
    public static Size StackVertically(int gap, params Size[] sizes) { return StackImpl(sizes, gap, false); }

    public static Rectangle Unite(Rectangle one, Rectangle two) { return Rectangle.Union(one, two); }

    /// <summary>
    /// Takes the union of the horizontal spans but keeps the source's top and bottom, ignoring the
    /// other's vertical extent; both inputs must have non-negative dimensions.
    /// </summary>
    public static Rectangle UniteHorizontally(Rectangle source, Rectangle other)
    {
      if (!IsNormalized(source)) throw new ArgumentException("The rectangles must be normalized.", "source");
      if (!IsNormalized(other)) throw new ArgumentException("The rectangles must be normalized.", "other");

      return FromLtrbNonnegative(Math.Min(source.Left, other.Left), source.Top, Math.Max(source.Right, other.Right), source.Bottom);
    }

    /// <summary>
    /// Double version; a NaN dimension fails IsNormalized and throws ArgumentException.
    /// </summary>
    public static Rect UniteHorizontally(Rect source, Rect other)
    {
      if (!IsNormalized(source)) throw new ArgumentException("The rectangles must be normalized.", "source");
      if (!IsNormalized(other)) throw new ArgumentException("The rectangles must be normalized.", "other");

      return FromLtrbNonnegative(Math.Min(source.Left, other.Left), source.Top, Math.Max(source.Right, other.Right), source.Bottom);
    }

    /// <summary>
    /// Mirror of UniteHorizontally: unites the vertical spans and keeps the source's left and
    /// right.
    /// </summary>
    public static Rectangle UniteVertically(Rectangle source, Rectangle other)
    {
      if (!IsNormalized(source)) throw new ArgumentException("The rectangles must be normalized.", "source");
      if (!IsNormalized(other)) throw new ArgumentException("The rectangles must be normalized.", "other");

      return FromLtrbNonnegative(source.Left, Math.Min(source.Top, other.Top), source.Right, Math.Max(source.Bottom, other.Bottom));
    }

    public static Rect UniteVertically(Rect source, Rect other)
    {
      if (!IsNormalized(source)) throw new ArgumentException("The rectangles must be normalized.", "source");
      if (!IsNormalized(other)) throw new ArgumentException("The rectangles must be normalized.", "other");

      return FromLtrbNonnegative(source.Left, Math.Min(source.Top, other.Top), source.Right, Math.Max(source.Bottom, other.Bottom));
    }

    /// <summary>
    /// Replaces each zero dimension with Int32.MaxValue; (0,30) becomes (Int32.MaxValue,30), which
    /// MaxValuesToZeros maps back.
    /// </summary>
    public static Size ZerosToMaxValues(this Size size) { return new Size(size.Width == 0 ? Int32.MaxValue : size.Width, size.Height == 0 ? Int32.MaxValue : size.Height); }

    /// <summary>
    /// Orders rectangles by X, then Y, then Width, then Height, and sequences of rectangles element
    /// by element.
    /// </summary>
    public class RectsComparer : IComparer<Rectangle>, IComparer<IEnumerable<Rectangle>>
    {
      /// <summary>
      /// A null sequence sorts before a non-null one; when one sequence is a prefix of the other,
      /// the shorter sorts first.
      /// </summary>
      public int Compare(IEnumerable<Rectangle> alpha, IEnumerable<Rectangle> beta)
      {
        if (alpha == null && beta == null) return 0;
        if (alpha == null) return -1;
        if (beta == null) return 1;

        var alphaEnumerator = alpha.GetEnumerator();
        var betaEnumerator = beta.GetEnumerator();

        while (true)
        {
          // An exhausted enumerator is set to null so that the checks below can tell which
          // sequence ended first.
          if (!alphaEnumerator.MoveNext()) alphaEnumerator = null;
          if (!betaEnumerator.MoveNext()) betaEnumerator = null;
          if (alphaEnumerator == null && betaEnumerator == null) return 0;
          if (alphaEnumerator == null) return -1;
          if (betaEnumerator == null) return 1;

          var result = Compare(alphaEnumerator.Current, betaEnumerator.Current);
          if (result != 0) return result;
        }
      }

      /// <summary>
      /// Each field difference is returned as the result, so only its sign is meaningful to
      /// callers.
      /// </summary>
      public int Compare(Rectangle alpha, Rectangle beta)
      {
        var result = alpha.X - beta.X;
        if (result != 0) return result;
        result = alpha.Y - beta.Y;
        if (result != 0) return result;
        result = alpha.Width - beta.Width;
        if (result != 0) return result;
        result = alpha.Height - beta.Height;
        if (result != 0) return result;
        return 0;
      }
    }

    /// <summary>
    /// Returns the point unchanged so the call can be chained; a NaN or infinite coordinate throws
    /// InvalidOperationException.
    /// </summary>
    public static System.Windows.Point AssertIsReal(this System.Windows.Point pt, [CanBeNull] string failmessage)
    {
      if (!pt.IsNanOrInf()) return pt;
      var message = "The point coordinates must be real numbers.";
      // When StringUtil.IsEmpty reports that a fail message is present, it is prefixed to the
      // standard text with a space between.
      message = !StringUtil.IsEmpty(failmessage) ? failmessage + " " + message : message;
      var exception = new InvalidOperationException(message);
      throw exception;
    }

    /// <summary>
    /// Same check for all four Rect values; this is the assertion Normalize and AlignWithin use.
    /// </summary>
    public static Rect AssertIsReal(this System.Windows.Rect rect, [CanBeNull] string failmessage = null)
    {
      if (!rect.IsNanOrInf()) return rect;
      var message = "The rectangle coordinates must be real numbers.";
      message = !StringUtil.IsEmpty(failmessage) ? failmessage + " " + message : message;
      var exception = new InvalidOperationException(message);
      throw exception;
    }

    /// <summary>
    /// Size counterpart: a NaN or infinite dimension throws with the optional prefix.
    /// </summary>
    public static System.Windows.Size AssertIsReal(this System.Windows.Size size, [CanBeNull] string failmessage)
    {
      if (!size.IsNanOrInf()) return size;
      var message = "The size dimensions must be real numbers.";
      message = !StringUtil.IsEmpty(failmessage) ? failmessage + " " + message : message;
      var exception = new InvalidOperationException(message);
      throw exception;
    }

    /// <summary>
    /// Maps a one-dimensional span from first to second, both inside it, to a coordinate: one
    /// before it, its start, its truncated middle, its end, or one past it.
    /// </summary>
    private static int Collapse_Linear(int first, int second, Anchoring how)
    {
      switch (how)
      {
        case Anchoring.NearWithout: return first - 1;
        case Anchoring.NearWithin: return first;
        case Anchoring.MiddleWithin: return (first + second) / 2;
        case Anchoring.FarWithin: return second;
        case Anchoring.FarWithout: return second + 1;
        default: throw new ArgumentOutOfRangeException("how", how, "Unexpected anchoring value.");
      }
    }

    /// <summary>
    /// Same five cases in doubles; the middle is exact rather than truncated.
    /// </summary>
    private static double Collapse_Linear(double first, double second, Anchoring how)
    {
      switch (how)
      {
        case Anchoring.NearWithout: return first - 1;
        case Anchoring.NearWithin: return first;
        case Anchoring.MiddleWithin: return (first + second) / 2;
        case Anchoring.FarWithin: return second;
        case Anchoring.FarWithout: return second + 1;
        default: throw new ArgumentOutOfRangeException("how", how, "Unexpected anchoring value.");
      }
    }

    /// <summary>
    /// Sums sizes along the stacking axis and takes the maximum across it, inserting the gap only
    /// between items that are actually placed.
    /// </summary>
    private static Size StackImpl(IEnumerable<Size> sizes, int gap, bool bHorizontally)
    {
      if (sizes == null) throw new ArgumentNullException("sizes");
      if (gap < 0) throw new ArgumentOutOfRangeException("gap", gap, "The gap must be nonnegative.");
      // This flag becomes true after the first placed item, so the gap is added before every later
      // item but never before the first.
      var first = false;
      var σ = System.Drawing.Size.Empty;
      foreach (var item in sizes)
      {
        // Collapsed items take no room and add no gap; example: horizontal gap 4 over (10,5),
        // (0,7), (20,3) skips the middle one and gives (34,5).
        if (item.IsCollapsed()) continue;
        if (bHorizontally)
        {
          if (first) σ.Width += gap;
          σ.Width += item.Width;
          σ.Height = Math.Max(σ.Height, item.Height);
        }
        else
        {
          if (first) σ.Height += gap;
          σ.Width = Math.Max(σ.Width, item.Width);
          σ.Height += item.Height;
        }
        first = true;
      }
      // Passing through EnsureEmptySize means an empty or fully skipped input gives Size.Empty.
      return Size(σ);
    }
  }
}
