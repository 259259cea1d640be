/*
 * Extension helpers for text controls: LockTextControl makes a whole document read-only until the
 * returned object is disposed, and ShowAtCaret shows a tooltip anchored to the caret for as long
 * as a nested lifetime lives.
 */
using System;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.IDE;
using JetBrains.UI;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.Tooltips;
using JetBrains.Util;

namespace JetBrains.TextControl
{
  /// <summary>
  /// The class supports some common operations with <see cref="ITextControl"/> object
  /// </summary>
  public static class TextControlExtensions
  {
    /// <summary> Makes text read-only until the returned object is disposed </summary>
    [NotNull]
    public static IDisposable LockTextControl([CanBeNull] this ITextControl textControl, [NotNull] IShellLocks shellLocks)
    {
      // A null control yields a no-op disposable, while null locks still throw.
      if (textControl == null)
        return Disposable.Empty;
      if (shellLocks == null)
        throw new ArgumentNullException("shellLocks");
      // The read lock covers both the length check and the read-only call, so both see the same
      // text length.
      using (shellLocks.UsingReadLock())
      {
        // An empty document returns a no-op disposable rather than a zero-length read-only range.
        if (textControl.Document.GetTextLength() == 0)
          return Disposable.Empty;
        //Make document readonly only if it isn't empty
        return textControl.Document.MakeReadonly(new TextRange(0, textControl.Document.GetTextLength()));
      }
    }


    public static void ShowAtCaret([NotNull] this ITooltipManager thіs, [NotNull] Lifetime lifetime, [NotNull] string text,
      [NotNull] ITextControl textcontrol, [NotNull] IShellLocks locks, IActionManager actionman)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (textcontrol == null)
        throw new ArgumentNullException("textcontrol");
      if (text == null)
        throw new ArgumentNullException("text");
      if (locks == null)
        throw new ArgumentNullException("locks");

      // The popup context, its layouter and the tooltip are all bound to the nested lifetime,
      // which ends no later than the outer one.
      Lifetimes.Define(lifetime, "TooltipAtCaret", (defTip, lifeTip) =>
        {
          var context = new TextControlPopupWindowContext(lifeTip, textcontrol, locks, actionman)
            .OverrideLayouter(lifeTip, lifeTipLay =>
              new DockingLayouter(lifeTipLay,
                (TextControlAnchoringRect.CreateFromCaretStatic(lifeTipLay, textcontrol, locks)),
                Anchoring2D.AnchorTopOrBottom));
          thіs.Show(defTip, text, context);
        });
    }
  }
}
