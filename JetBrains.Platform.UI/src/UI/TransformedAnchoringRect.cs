/*
 * Publishes a rectangle derived from another anchoring rectangle, recomputed on every change of
 * that rectangle for this object's lifetime. When CollapseTo is set, the source is first reduced
 * to a zero-size rectangle at the point that Collapse picks. The result is then shifted by Offset.
 * Equality and hashing combine the base with the source, the offset and the collapse setting.
 */
using System;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;


namespace JetBrains.UI
{
  public class TransformedAnchoringRect: AnchoringRect
  {
    [NotNull]
    public readonly IAnchoringRect UnderlyingAnchor;
    public readonly Vector Offset;
    public readonly Anchoring2D CollapseTo = Anchoring2D.Empty;

    #region Constructors

    public TransformedAnchoringRect([NotNull] Lifetime lifetime, [NotNull] IAnchoringRect underlying, Vector offset = new Vector(), Anchoring2D collapseto = new Anchoring2D())
      : base(lifetime)
    {
      if (underlying == null)
        throw new ArgumentNullException("underlying");
      UnderlyingAnchor = underlying;
      Offset = offset;
      CollapseTo = collapseto;
      UnderlyingAnchor.Rectangle.Change.Advise(myLifetime, UpdateAnchor);
    }

    #endregion

    #region object methods

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(this, obj))
        return true;
      var rhs = obj as TransformedAnchoringRect;
      if (rhs == null)
        return false;
      // Besides the base comparison, two instances are equal only if they share the source, the
      // offset and the collapse anchoring.
      if (!base.Equals(obj))
        return false;
      if (!Equals(UnderlyingAnchor, rhs.UnderlyingAnchor))
        return false;
      if (!Equals(Offset, rhs.Offset))
        return false;
      if (!Equals(CollapseTo, rhs.CollapseTo))
        return false;
      return true;
    }

    public override int GetHashCode()
    {
      int hash = base.GetHashCode();
      // Folds each field into the hash with multiplier 29, so the order of the fields affects the
      // result.
      hash = 29*hash + UnderlyingAnchor.GetHashCode();
      hash = 29*hash + Offset.GetHashCode();
      hash = 29*hash + CollapseTo.GetHashCode();
      return hash;
    }

    #endregion

    #region Protected Methods

    protected void UpdateAnchor()
    {
      // For example, a source of (10,20,100x50) with offset (5,-5) and no collapse gives
      // (15,15,100x50). With a collapse anchoring set, the result has zero size before the offset
      // is applied.
      Rect underlying = UnderlyingAnchor.Rectangle.Value;
      if (CollapseTo != Anchoring2D.Empty) {
        underlying = new Rect(underlying.Collapse(CollapseTo), new Size ());
      }
      underlying.Offset(Offset);
      Rectangle.Value = underlying;
    }

    #endregion
  }
}
