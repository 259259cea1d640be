/*
 * Keeps its own Rectangle equal to a nested anchor placed inside an outer one. The nested rect is
 * treated as relative to the outer rect's top-left corner and is then clipped to the outer rect.
 * Both anchors live in settable properties. A change to either property, or to either anchor's
 * rectangle, recomputes the result through UpdateAnchor.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI
{
  public class NestedAnchoringRect : AnchoringRect
  {
    public readonly IProperty<IAnchoringRect> Nested;
    public readonly IProperty<IAnchoringRect> Outer;

    public NestedAnchoringRect (
      [NotNull] Lifetime lifetime,
      [NotNull] IAnchoringRect nested, [NotNull] IAnchoringRect outer)
      : this(lifetime)
    {
      if (nested == null)
        throw new ArgumentNullException ("nested");
      if (outer == null)
        throw new ArgumentNullException ("outer");
      // Each assignment fires UpdateAnchor. Right after Nested is set, Outer is still null, so the
      // first result only lasts until Outer is assigned.
      this.Nested.Value = nested;
      this.Outer.Value = outer;
    }

    public NestedAnchoringRect ([NotNull] Lifetime lifetime)
      : base (lifetime)
    {
      this.Outer = new Property<IAnchoringRect> (this.myLifetime, "NestedAnchoringRect.Outer");
      this.Nested = new Property<IAnchoringRect> (this.myLifetime, "NestedAnchoringRect.Inner");
      this.Nested.Change.Advise (this.myLifetime, this.UpdateAnchor);
      this.Outer.Change.Advise (this.myLifetime, this.UpdateAnchor);
      // For the current non-null value of each property, this subscribes to that anchor's
      // rectangle changes. It uses the per-value lifetime passed to the callback rather than
      // myLifetime.
      CollectionUtil.ForEach (new IProperty<IAnchoringRect>[] { this.Nested, this.Outer }, entity => entity.ForEachValue_NotNull (this.myLifetime, (lifetimeAnchor,anchor) => anchor.Rectangle.Change.Advise (lifetimeAnchor, this.UpdateAnchor)));
    }

    private void UpdateAnchor()
    {
      Rect target;
      // With no outer anchor, the result sits at the origin with the nested size. If there is no
      // nested anchor either, the result is empty.
      if (this.Outer.Value == null)
      {
        Rect innerRect = new Rect (new Point (), this.Nested.Value == null ? new Size () : this.Nested.Value.Rectangle.Value.Size);
        target = innerRect;
      }
      else
      {
        Rect outerRect = this.Outer.Value.Rectangle.Value;
        // A missing nested anchor fills the whole outer rect. Example: an outer rect at (10,20)
        // sized 100x50 and a nested rect at (5,5) sized 30x10 give (15,25) sized 30x10 before
        // clipping.
        Rect innerRect = this.Nested.Value != null ? this.Nested.Value.Rectangle.Value : new Rect (new Point (), outerRect.Size);
        target = new Rect (innerRect.Location + (Vector)outerRect.Location, innerRect.Size);
        Rect a = target;
        target = Rects.ClipSmart (a, outerRect);
      }
      this.Rectangle.Value = target;
    }
  }
}
