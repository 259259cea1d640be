using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.PopupWindowManager;

namespace JetBrains.UI.PopupLayout
{
  /// <summary>
  /// <para>
  /// Wraps another <see cref="IPopupWindowContext"/> instance, delegating all members to it, except for
  /// <see cref="CreateLayouter(Lifetime)"/>. Overrides the latter method with another layouter factory function.
  /// </para>
  /// </summary>
  public class PopupWindowContextWithAnotherLayouter : IPopupWindowContext
  {
    [NotNull] private readonly Func<Lifetime, IPopupLayouter> myFCreateLayouter;

    [NotNull] private readonly Lifetime myLifetime;

    [NotNull] private readonly IPopupWindowContext myOriginal;

    /// <summary>
    /// Initializes a new instance of the <see cref="PopupWindowContextWithAnotherLayouter"/> class, binding it to a layouter factory, so the layouter could
    /// be created when <see cref="PopupFormController"/> gets constructed.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <para><paramref name="lifetime"/> is <see langword="null" />.</para>
    /// <para>-or-</para>
    /// <para><paramref name="original"/> is <see langword="null" />.</para>
    /// <para>-or-</para>
    /// <para><paramref name="FCreateLayouter"/> is <see langword="null" />.</para>
    /// </exception>
    /// <param name="lifetime">The lifetime of the wrapper.</param>
    /// <param name="original">The original <see cref="IPopupWindowContext"/>.</param>
    /// <param name="FCreateLayouter">
    /// Function to call when <see cref="CreateLayouter(Lifetime)"/> is called on the wrapper. Wrapper's time is
    /// forwarded to it, allowing to tie events to factory invocation.
    /// </param>
    public PopupWindowContextWithAnotherLayouter(
      [NotNull] Lifetime lifetime, [NotNull] IPopupWindowContext original,
      [NotNull] Func<Lifetime, IPopupLayouter> FCreateLayouter)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (original == null)
        throw new ArgumentNullException("original");
      if (FCreateLayouter == null)
        throw new ArgumentNullException("FCreateLayouter");

      myLifetime = lifetime;
      myOriginal = original;
      myFCreateLayouter = FCreateLayouter;
    }


    IPopupLayouter IPopupWindowContext.CreateLayouter(Lifetime lifetime)
    {
      // Every member asserts the wrapper's lifetime first, so using a wrapper after that lifetime
      // ends fails loudly instead of reaching the original.
      myLifetime.AssertIsAlive();
      // The layouter gets the intersection of both lifetimes, so it ends when either the wrapper
      // or the caller's lifetime terminates.
      return myFCreateLayouter(Lifetimes.CreateIntersection(myLifetime, lifetime));
    }

    void IPopupWindowContext.FireAnyOtherAction()
    {
      myLifetime.AssertIsAlive();
      myOriginal.FireAnyOtherAction();
    }

    void IPopupWindowContext.FireDeactivated()
    {
      myLifetime.AssertIsAlive();
      myOriginal.FireDeactivated();
    }

    void IPopupWindowContext.FireScroll()
    {
      myLifetime.AssertIsAlive();
      myOriginal.FireScroll();
    }

    void IPopupWindowContext.FireSelectionChanged()
    {
      myLifetime.AssertIsAlive();
      myOriginal.FireSelectionChanged();
    }

    event EventHandler IPopupWindowContext.AnyOtherAction
    {
      add
      {
        myLifetime.AssertIsAlive();
        myOriginal.AnyOtherAction += value;
      }
      // Removal skips the liveness assertion so handlers can still unsubscribe during or after the
      // wrapper's termination.
      remove { myOriginal.AnyOtherAction -= value; }
    }

    event EventHandler IPopupWindowContext.Deactivated
    {
      add
      {
        myLifetime.AssertIsAlive();
        myOriginal.Deactivated += value;
      }
      remove { myOriginal.Deactivated -= value; }
    }

    event EventHandler IPopupWindowContext.EscapePressed
    {
      add
      {
        myLifetime.AssertIsAlive();
        myOriginal.EscapePressed += value;
      }
      remove { myOriginal.EscapePressed -= value; }
    }

    event EventHandler IPopupWindowContext.Scroll
    {
      add
      {
        myLifetime.AssertIsAlive();
        myOriginal.Scroll += value;
      }
      remove { myOriginal.Scroll -= value; }
    }

    event EventHandler IPopupWindowContext.SelectionChanged
    {
      add
      {
        myLifetime.AssertIsAlive();
        myOriginal.SelectionChanged += value;
      }
      remove { myOriginal.SelectionChanged -= value; }
    }
  }
}
