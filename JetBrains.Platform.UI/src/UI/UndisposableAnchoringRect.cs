/*
 * Copies another anchoring rectangle's value into this one for this object's lifetime, without
 * taking ownership of the source.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;


namespace JetBrains.UI
{
  public class UndisposableAnchoringRect: AnchoringRect
  {
    public UndisposableAnchoringRect([NotNull] Lifetime lifetime, [NotNull] IAnchoringRect undisposable)
      : base(lifetime)
    {
      if (undisposable == null)
        throw new System.ArgumentNullException("undisposable");
      undisposable.Rectangle.FlowInto(myLifetime, Rectangle);
    }
  }
}
