using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.TextControl.BaseImpl;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.Markup;
using JetBrains.UI.Icons;

namespace JetBrains.TextControl.Impl
{
  internal sealed class StandaloneErrorStripeDocument : ErrorStripeDocumentBase
  {
    private readonly TextControlImpl myTextControlImpl;

    internal StandaloneErrorStripeDocument(Lifetime lifetime, TextControlImpl textControl, IShellLocks shellLocks,
      IDocumentMarkupManager documentMarkupManager,
      IHighlighterCustomization highlighterCustomization, DefaultTextControlSchemeManager defaultTextControlSchemeManager,
      IThemedIconManager iconman)
      : base(
        lifetime, textControl, shellLocks, documentMarkupManager, highlighterCustomization, defaultTextControlSchemeManager, iconman)
    {
      myTextControlImpl = textControl;
    }

    /// <summary>
    /// Appends the error-stripe highlighters found in the markup ranges to myHighlightersToShow;
    /// entries already in the list are kept.
    /// </summary>
    protected override void ObtainAllHighlighters()
    {
      int documentLength = myTextControlImpl.Document.GetTextLength();

      TextControlMarkup markup = myTextControlImpl.DocumentModel.Markup;
      IRangeIterator<IHighlighter> iterator = markup.GetRangeIterator();

      // The set is built from the current list before the walk, so highlighters already
      // listed are skipped; it is updated as new ones are appended during the walk.
      JetHashSet<IHighlighter> hashHighlightersUsed = new JetHashSet<IHighlighter>(myHighlightersToShow);

      var processor = new TextControlMarkup.HighlighterProcessor(highlighter =>
      {
        // Only highlighters flagged to show on the error stripe are collected; all others are
        // ignored.
        if (!highlighter.ErrorStripeAttributes.IsShowing)
          return;
        if (hashHighlightersUsed.Contains(highlighter))
          return;
        myHighlightersToShow.Add(highlighter);
        hashHighlightersUsed.Add(highlighter);
      });

      // The walk stops at the first range whose end offset passes the document length, or when
      // the iterator runs out, whichever comes first.
      while (iterator.Valid() && iterator.GetRange().EndOffset <= documentLength)
      {
        ((HighlighterSet) iterator.GetRangableSet()).Process(processor);
        iterator.Next();
      }
    }

    public static void UpdateCanvas(ref CanvasUpdateArgs args)
    {
    }
  }
}
