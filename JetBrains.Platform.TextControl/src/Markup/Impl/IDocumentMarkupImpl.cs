/*
 * Adds a way to report that one highlighter was modified.
 */
using JetBrains.Application;

namespace JetBrains.TextControl.Markup.Impl
{
  public interface IDocumentMarkupImpl : IDocumentMarkup
  {
    void FireHighlighterModified(IHighlighter highlighter);
  }
}
