/*
 * Holds a factory for popup window contexts. On Create, it checks the lifetime, runs the factory
 * with it and turns a null result into an exception, so callers always receive a context.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.PopupWindowManager
{
  public class PopupWindowContextSource
  {
    [NotNull] private readonly Func<Lifetime, IPopupWindowContext> myFCreate;

    public PopupWindowContextSource([NotNull] Func<Lifetime, IPopupWindowContext> FCreate)
    {
      if (FCreate == null) throw new ArgumentNullException("FCreate");
      myFCreate = FCreate;
    }

    [NotNull]
    public IPopupWindowContext Create([NotNull] Lifetime lifetime)
    {
      if (ReferenceEquals(lifetime, null)) throw new ArgumentNullException("lifetime");
      var context = myFCreate(lifetime);
      if (context == null)
        throw new NullReferenceException("The popup window context source failed to create the popup window context.");
      return context;
    }
  }
}
