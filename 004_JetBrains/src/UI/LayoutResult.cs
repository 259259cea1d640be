using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using JetBrains.Annotations;

namespace JetBrains.UI
{
  /// <summary>
  /// Outcome of one pop-up placement: the room it was fitted into, the final bounds, the anchor
  /// rectangle and the side chosen. Empty is the all-default value.
  /// </summary>
  public struct LayoutResult
  {
    public static readonly LayoutResult Empty;
    public System.Drawing.Rectangle AnchoringRect;
    public System.Drawing.Rectangle Bounds;
    public Anchoring2D Disposition;
    public Rectangle Room;

    public LayoutResult(
      System.Drawing.Rectangle room, 
      System.Drawing.Rectangle bounds, 
      System.Drawing.Rectangle anchor, 
      Anchoring2D disposition)
    {
      this.Room = room;
      this.Bounds = bounds;
      this.AnchoringRect = anchor;
      this.Disposition = disposition;
    }

    public System.Drawing.Point Location
    {
      get { return this.Bounds.Location; }
    }

    public System.Drawing.Size Size
    {
      get { return this.Bounds.Size; }
    }

    /// <summary>
    /// Two results are equal only when bounds, anchor, disposition and room all match; Location and
    /// Size follow from Bounds and add nothing.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (!(obj is LayoutResult))
        return false;
      LayoutResult layout = (LayoutResult) obj;
      if (!object.Equals((object) this.Bounds, (object) layout.Bounds))
        return false;
      if (!object.Equals((object) this.AnchoringRect, (object) layout.AnchoringRect))
        return false;
      if (!object.Equals((object) this.Disposition, (object) layout.Disposition))
        return false;
      if (!object.Equals((object) this.Room, (object) layout.Room))
        return false;
      return true;
    }

    /// <summary>
    /// Folds the four fields with factor 29 in the same set Equals compares, so equal results hash
    /// alike.
    /// </summary>
    public override int GetHashCode()
    {
      int num = this.Bounds.GetHashCode();
      int num2 = 29 * num + this.AnchoringRect.GetHashCode ();
       num = 29 * num2 + this.Disposition.GetHashCode();
      int num3 = 29 * num + this.Room.GetHashCode();
      return num3;
    }

    /// <summary>
    /// Room is left out of the text, so two results that print the same may still differ.
    /// </summary>
    public override string ToString()
    {
      return string.Format ("LayoutResult @{0} against {1} as {2}", (object) this.Bounds, (object) this.AnchoringRect, (object) this.Disposition);
    }

    /// <summary>
    /// Both operators box and defer to Equals, so they always agree with it.
    /// </summary>
    public static bool operator ==(LayoutResult α, LayoutResult β)
    {
      return object.Equals((object) α, (object) β);
    }

    public static bool operator !=(LayoutResult ξ, LayoutResult η)
    {
      return !object.Equals((object) ξ, (object) η);
    }
  }
}
