/*
 * Extensions that keep a popup context's behaviour but swap how its layouter is made. The context
 * overload wraps one existing context. The source overload returns a new source that, for each
 * lifetime it is asked for, creates the original context and wraps it with the same layouter
 * factory under that lifetime.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.PopupLayout;

namespace JetBrains.UI.PopupWindowManager
{
  public static class IPopupWindowContextEx
  {
    [NotNull]
    public static IPopupWindowContext OverrideLayouter(
      [NotNull] this IPopupWindowContext thіs,
      [NotNull] Lifetime lifetime,
      [NotNull] Func<Lifetime, IPopupLayouter> FCreateLayouter)
    {
      if (thіs == null)
        throw new ArgumentNullException ("thіs");
      if (lifetime == null)
        throw new ArgumentNullException ("lifetime");
      if (FCreateLayouter == null)
        throw new ArgumentNullException ("FCreateLayouter");
      return new PopupWindowContextWithAnotherLayouter (lifetime, thіs, FCreateLayouter);
    }

    [NotNull]
    public static PopupWindowContextSource OverrideLayouter(
      [NotNull] this PopupWindowContextSource thіs,
      [NotNull] Func<Lifetime, IPopupLayouter> FCreateLayouter)
    {
      if (thіs == null)
        throw new ArgumentNullException ("thіs");
      if (FCreateLayouter == null)
        throw new ArgumentNullException ("FCreateLayouter");
      // The wrapping happens inside the factory, so every context the new source creates gets the
      // override, not only the first.
      return new PopupWindowContextSource (lifetime => thіs.Create (lifetime).OverrideLayouter (lifetime, FCreateLayouter));
    }
  }
}
