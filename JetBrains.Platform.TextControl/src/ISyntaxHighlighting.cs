using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Markup;
using JetBrains.Util;

namespace JetBrains.TextControl
{
  /// <summary>
  /// Gets callbacks from a text control for syntax highlighting.
  /// </summary>
  public interface ISyntaxHighlighting
  {
    /// <summary>
    /// Called by the text control when a change is passed to the control.
    /// </summary>
    /// <param name="textControl">Text control the document change was passed to.</param>
    /// <param name="args">Document change.</param>
    /// <returns>The range of the document or control to repaint.</returns>
    TextRange OnDocumentChange(ITextControl textControl, DocumentChange args);

    /// <summary>
    /// Called by the text control when it must compute the attributes
    /// to use when drawing text.
    /// </summary>
    /// <param name="textControl">Text control which is querying attributes.</param>
    /// <param name="offset">Offset of character to get attributes.</param>
    /// <param name="attributes">Attributes of the character.</param>
    /// <returns>The range of the document for which the attributes are valid.</returns>
    TextRange GetAttributesForOffset(ITextControl textControl, int offset, out HighlighterAttributes attributes);
  }
}
