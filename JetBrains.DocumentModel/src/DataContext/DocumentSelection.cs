using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DocumentModel.DataContext
{
  /// <summary>
  /// A selected range of a document, as a data context value.
  /// </summary>
  public sealed class DocumentSelection
  {
    [NotNull]
    public readonly IDocument Document;

    public readonly TextRange Range;

    public DocumentSelection([NotNull] IDocument document, TextRange range)
    {
      if (document == null)
        throw new ArgumentNullException("document");
      Document = document;
      Range = range;
    }

    public override string ToString()
    {
      return string.Format("{0} in {1}", Range, Document);
    }
  }
}
