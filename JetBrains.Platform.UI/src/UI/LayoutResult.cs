/*
 * Value type describing a computed popup placement: the available room, the resulting bounds, the
 * anchor rect it was laid out against, and the chosen disposition. Equality compares all four
 * fields, and the hash mixes them in the same order, so equal results hash alike. Location and
 * Size only read Bounds.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using JetBrains.Annotations;

namespace JetBrains.UI
{
  public struct LayoutResult
  {
    /// <summary>
    /// Default value, with every rectangle empty and the default disposition.
    /// </summary>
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

    public override bool Equals(object obj)
    {
      if (!(obj is LayoutResult))
        return false;
      LayoutResult layout = (LayoutResult) obj;
      if (!object.Equals(this.Bounds, layout.Bounds))
        return false;
      if (!object.Equals(this.AnchoringRect, layout.AnchoringRect))
        return false;
      if (!object.Equals(this.Disposition, layout.Disposition))
        return false;
      if (!object.Equals(this.Room, layout.Room))
        return false;
      return true;
    }

    public override int GetHashCode()
    {
      int hashCode = this.Bounds.GetHashCode();
      // The hash is folded as h = 29*h + next over Bounds, AnchoringRect, Disposition and Room.
      // With component hashes 1, 2, 3 and 4 this gives 31, then 902, then 26162.
      int boundsAndAnchorHash = 29 * hashCode + this.AnchoringRect.GetHashCode ();
       hashCode = 29 * boundsAndAnchorHash + this.Disposition.GetHashCode();
      return 29 * hashCode + this.Room.GetHashCode();
    }

    public override string ToString()
    {
      // Room is left out of the text, though it still takes part in equality.
      return string.Format ("LayoutResult @{0} against {1} as {2}", this.Bounds, this.AnchoringRect, this.Disposition);
    }

    /// <summary>
    /// Both operators box their arguments and defer to Equals above, so they compare all four
    /// fields.
    /// </summary>
    public static bool operator ==(LayoutResult left, LayoutResult right)
    {
      return object.Equals(left, right);
    }

    public static bool operator !=(LayoutResult left, LayoutResult right)
    {
      return !object.Equals(left, right);
    }
  }
}
