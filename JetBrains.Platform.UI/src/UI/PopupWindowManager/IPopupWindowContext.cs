/*
 * Source of popup hide triggers. AnyOtherAction, Deactivated, Scroll and SelectionChanged each
 * have a matching Fire method, while EscapePressed has none. The context also creates layouters
 * bound to a lifetime.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.PopupWindowManager
{
  public interface IPopupWindowContext
  {
    [NotNull]
    IPopupLayouter CreateLayouter([NotNull] Lifetime lifetime);

    void FireAnyOtherAction();
    void FireDeactivated();
    void FireScroll();
    void FireSelectionChanged();
    event EventHandler AnyOtherAction;
    event EventHandler Deactivated;
    event EventHandler EscapePressed;
    event EventHandler Scroll;
    event EventHandler SelectionChanged;
  }
}
