/*
 * Extension methods that wrap an anchoring rect in a TransformedAnchoringRect tied to a lifetime,
 * shifted by an offset and optionally collapsed to an Anchoring2D. Both overloads build the same
 * type and differ only in which arguments may be left out.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI
{
  public static class IAnchoringRectEx
  {
    public static TransformedAnchoringRect Transform (
      [NotNull] this IAnchoringRect anchor,
      [NotNull] Lifetime lifetime,
      Vector offset)
    {
      if (anchor == null)
        throw new ArgumentNullException ("anchor");
      return new TransformedAnchoringRect (lifetime, anchor, offset, new Anchoring2D ());
    }

    /// <summary>
    /// A call giving only lifetime and offset binds to the overload above, because C# prefers the
    /// candidate that needs no default-filled parameters. In that case both overloads pass a
    /// default Anchoring2D.
    /// </summary>
    public static TransformedAnchoringRect Transform (
      [NotNull] this IAnchoringRect anchor,
      [NotNull] Lifetime lifetime,
      Vector offset = new Vector (),
      Anchoring2D collapseto = new Anchoring2D ())
    {
      if (anchor == null)
        throw new ArgumentNullException ("anchor");
      return new TransformedAnchoringRect (lifetime, anchor, offset, collapseto);
    }
  }
}
