/*
 * Ties a popup's lifetime and dismissal signals to a text control, and places the popup next to a
 * document range. The constructor turns caret moves, selection changes, viewport changes, focus
 * loss and disposal of the text control into the base context's events. All of these subscriptions
 * are undone when the lifetime ends. CreateLayouter scrolls the target offset into view, then
 * docks the popup below or above a TextControlAnchoringRect built for that range. Two contexts are
 * equal when they share the same text control.
 */
using System;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.UI;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Util;

namespace JetBrains.IDE
{
  /// <summary>
  /// Popup window context that dismisses when the text control has lost its input.
  /// </summary>
  public sealed class TextControlPopupWindowContext : PopupWindowContext
  {
    private readonly ITextControl myTextControl;
    private readonly TextRange myTextRange;
    private readonly IShellLocks myLocks;

    /// <param name="textRange">Location to show the popup at</param>
    public TextControlPopupWindowContext([NotNull] Lifetime lifetimeOuter, [NotNull] ITextControl textControl,
      TextRange textRange, [NotNull] IShellLocks locks, [NotNull] IActionManager actionman)
      : this(lifetimeOuter, textControl, locks, actionman)
    {
      // The chained constructor has already run by this point; the shorter constructor leaves this
      // field at its default, which is why CreateLayouter checks its validity before using it.
      myTextRange = textRange;
    }

    /// <exception cref="ArgumentNullException"><c>textControl</c> is <c>null</c>.</exception>
    public TextControlPopupWindowContext([NotNull] Lifetime lifetimeOuter, [NotNull] ITextControl textControl,
      [NotNull] IShellLocks locks, [NotNull] IActionManager actionman)
      : base(Lifetimes.CreateIntersection2(lifetimeOuter, textControl.Lifetime).Lifetime, actionman)
    {
      if (textControl == null)
        throw new ArgumentNullException("textControl");
      if (locks == null) throw new ArgumentNullException("locks");
      if (actionman == null) throw new ArgumentNullException("actionman");

      myTextControl = textControl;
      myLocks = locks;

      // The base lifetime is the intersection of the outer lifetime and the text control's own, so
      // these subscriptions stop when either of them ends.
      myTextControl.Caret.Position.Change.Advise(myLifetime, FireAnyOtherAction);
      myTextControl.Selection.Ranges.Change.Advise(myLifetime, () =>
        {
          FireAnyOtherAction();
          FireSelectionChanged();
        });
      myTextControl.Scrolling.ViewportRect.Change.Advise(myLifetime, () =>
        {
          FireAnyOtherAction();
          FireScroll();
        });
      // Only the falling edge, focus going from set to cleared, reports deactivation.
      myTextControl.Window.IsFocused.Change.Advise_FallingFrontHasNew(myLifetime, FireDeactivated);
      // Disposal of the text control is reported both as another action and as deactivation; the
      // handler is removed again when the lifetime ends.
      myLifetime.AddBracket(() => myTextControl.BeforeDispose += OnTextControlDisposed,
                            () => myTextControl.BeforeDispose -= OnTextControlDisposed);
    }

    /// <summary>Gets the text control.</summary>
    public ITextControl TextControl
    {
      get
      {
        return myTextControl;
      }
    }

    /// <summary>
    /// Determines whether the <see cref="TextControlPopupWindowContext"/> objects have the same
    /// text control.
    /// </summary>
    /// <param name="other">The <see cref="TextControlPopupWindowContext"/> to compare with the current object.</param>
    /// <returns><c>true</c> if the specified <see cref="PopupWindowContext"/> is equal
    /// to the current <see cref="TextControlPopupWindowContext"/>; otherwise, <c>false</c>.</returns>
    public bool Equals(TextControlPopupWindowContext other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // Equality looks only at the text control, not at the range, so contexts for different
      // ranges of one control compare equal; GetHashCode follows the same rule.
      return Equals(other.myTextControl, myTextControl);
    }

    private void OnTextControlDisposed(object sender, DataFlow.EventArgs<ITextControl> args)
    {
      FireAnyOtherAction();
      FireDeactivated();
    }

    /// <summary>
    /// Creates an <see cref="IPopupLayouter"/> for the allowed popup placements.
    /// </summary>
    public override IPopupLayouter CreateLayouter(Lifetime lifetime)
    {
      TextRange range = myTextRange;
      // When the stored range is not valid, an empty range at the current caret offset is used
      // instead.
      if (!range.IsValid)
        range = new TextRange(myTextControl.Caret.Offset());

      // The start offset is scrolled into view before the anchoring rect is built, so that the
      // rect computes its on-screen position from the scrolled view.
      myTextControl.Scrolling.ScrollTo(myTextControl.Coords.FromDocOffset(range.StartOffset),
                                       TextControlScrollType.DontCare);

      return new DockingLayouter(lifetime, TextControlAnchoringRect.CreateFromRangeStatic(lifetime, myTextControl, range,
        myLocks), Anchoring2D.AnchorBottomOrTop, 0, true);
    }

    #region generated

    public override bool Equals(object obj) {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      return obj is TextControlPopupWindowContext && Equals((TextControlPopupWindowContext)obj);
    }

    public override int GetHashCode() {
      return myTextControl.GetHashCode();
    }

    #endregion
  }
}
