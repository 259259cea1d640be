/*
 * Connects text controls to the data-context system. Extension methods build contexts in which
 * TEXT_CONTROL is a given control, either at once or as a deferred factory that can be wrapped in
 * a context range. A shell component registers rules, for the lifetime it is given, that derive a
 * position, document, offset, selection and popup context from whatever text control a context
 * holds. Every derived rule first reads TEXT_CONTROL and yields null when it is absent.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.DataContext;
using JetBrains.IDE;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.DataContext;
using JetBrains.UI;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.TextControl.DataConstants
{
  public static class DataContextsEx
  {
    [NotNull]
    public static IDataContext FromTextControl([NotNull] this DataContexts thіs, [NotNull] Lifetime lifetime, [NotNull] ITextControl textcontrol)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (textcontrol == null) throw new ArgumentNullException("textcontrol");

      // The added rule exists only as long as the lifetime, and every other rule reachable from
      // DataContexts still applies on top of it.
      return
        thіs.CreateWithDataRules(
          lifetime, DataRules.AddRule(
            "ContextCreatedFromThis", TextControl.DataContext.DataConstants.TEXT_CONTROL, textcontrol));
    }

    /// <summary>
    /// This returns a factory, not a context, so the caller supplies the lifetime and DataContexts
    /// later. Each call creates a new context around the same control.
    /// </summary>
    [NotNull]
    public static Func<Lifetime, DataContexts, IDataContext> ToDataContext([NotNull] this ITextControl textControl)
    {
      if (textControl == null) throw new ArgumentNullException("textControl");

      return (lifetime, contexts) =>
        contexts.CreateWithDataRules(
          lifetime, DataRules.AddRule("TextControl", TextControl.DataContext.DataConstants.TEXT_CONTROL, textControl));
    }

    [NotNull]
    public static ContextRange ToContextRange([NotNull] this ITextControl textControl)
    {
      if (textControl == null) throw new ArgumentNullException("textControl");

      return ContextRange.Smart(textControl.ToDataContext());
    }
  }

  [ShellComponent]
  public class TextControlDataRules
  {
    public TextControlDataRules(Lifetime lifetime, ITextControlManager textman, DataContexts contexts, IShellLocks locks, ActionManagement.IActionManager actionManager)
    {
      // Claims the current frame's text control only when the context carries a current selection
      // context; otherwise it yields null, so no ambient control is supplied.
      contexts.RegisterDataRule(lifetime, new AmbientSelectionDataRule<ITextControl>(
        "CurrentFrameTextControl",
        TextControl.DataContext.DataConstants.TEXT_CONTROL, dc =>
          {
            if (!dc.CheckAnyNotNull(Application.DataContext.DataConstants.CurrentSelectionContext))
              return null;
            return textman.CurrentFrameTextControl.Value;
          }));

      contexts.RegisterDataRule(lifetime, "TextControlPosFromCursorOrCaret", TextControl.DataContext.DataConstants.TextControlPosition, context =>
      {
        var textControl = context.GetData(TextControl.DataContext.DataConstants.TEXT_CONTROL);
        if (textControl == null) return null;
        var screenPoint = context.GetData(Application.DataContext.DataConstants.ScreenPoint);
        // A screen point, such as the mouse location for a context menu, takes precedence and is
        // mapped through Coords; without one the caret position is used.
        if (screenPoint == null) return textControl.Caret.Position.Value;
        return textControl.Coords.FromScreen(screenPoint.Value);
      });

      contexts.RegisterDataRule(
        lifetime, "DocumentFromTextControl", DocumentModel.DataContext.DataConstants.DOCUMENT,
        context =>
          {
            var textControl = context.GetData(TextControl.DataContext.DataConstants.TEXT_CONTROL);
            return textControl.IfNotNull(_ => _.Document);
          });

      contexts.RegisterDataRule(lifetime, "DocumentOffsetFromCursorOrCaret", DocumentModel.DataContext.DataConstants.DOCUMENT_OFFSET, context =>
      {
        var textControl = context.GetData(TextControl.DataContext.DataConstants.TEXT_CONTROL);
        if (textControl == null) return null;
        var point = context.GetData(Application.DataContext.DataConstants.ScreenPoint);
        if (point == null)
          return new DocumentOffset(textControl.Document, ITextControlCaretEx.Offset(textControl.Caret));
        // The point is converted into a document offset plus a flag showing whether it falls in
        // virtual space, for example past the end of a line.
        var ar = textControl.Coords.FromScreen(point.Value).ToDocOffsetAndVirtual();
        // A position in virtual space has no real document offset, so the rule yields nothing
        // rather than moving to the nearest real offset.
        if (ar.IsInVirtualSpace) return null;
        return new DocumentOffset(textControl.Document, ar.Offset);
      });


      contexts.RegisterDataRule(lifetime, "DocumentSelectionFromTextControlContinuousSelection", DocumentModel.DataContext.DataConstants.DOCUMENT_SELECTION,
        context =>
          {
            var textControl = context.GetData(TextControl.DataContext.DataConstants.TEXT_CONTROL);
            if (textControl == null) return null;
            ITextControlSelection selection = textControl.Selection;
            // Only a single continuous selection becomes a DocumentSelection. No selection, or a
            // disjoint one made of several ranges, yields null.
            if (!ITextControlSelectionEx.HasSelection(selection))
              return null;
            if (ITextControlSelectionEx.IsDisjoint(selection))
              return null;
            return new DocumentSelection(textControl.Document, ITextControlSelectionEx.OneDocRangeWithCaret(selection));
          });
      contexts.RegisterDataRule(
        lifetime, "TextControlToPopupWindowContext", UI.DataConstants.PopupWindowContextSource,
        context =>
          {
            var textControl = context.GetData(TextControl.DataContext.DataConstants.TEXT_CONTROL);
            if (textControl == null)
              return null;

            // This offset may itself come from DocumentOffsetFromCursorOrCaret. When one exists,
            // the popup is anchored at an empty range at that offset; otherwise it is built
            // without a range.
            var documentOffset = context.GetData(DocumentModel.DataContext.DataConstants.DOCUMENT_OFFSET);
            if (documentOffset == null)
            {
              return new PopupWindowContextSource(
                l => new TextControlPopupWindowContext(l, textControl,  locks, actionManager));
            }

            return new PopupWindowContextSource(
              l => new TextControlPopupWindowContext(l, textControl, new TextRange(documentOffset.Value), locks, actionManager));
          });
    }
  }
}
