using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DocumentModel
{
  /// <summary>A text range of a given document, fixed at the time it is taken.</summary>
  public struct DocumentRange
  {
    [NotNull] public readonly IDocument Document;
    public readonly TextRange TextRange;

    public DocumentRange([NotNull] IDocument document, TextRange textRange)
    {
      if (document == null) throw new ArgumentNullException("document");
      Document = document;
      TextRange = textRange;
    }

    /// <summary>A marker that follows the document's edits from now on.</summary>
    [NotNull]
    public IRangeMarker CreateRangeMarker()
    {
      return Document.CreateRangeMarker(TextRange);
    }

    public override string ToString()
    {
      return string.Format("{0} in {1}", TextRange, Document.Moniker);
    }
  }
}
