using System;
using JetBrains.Annotations;

namespace JetBrains.DocumentModel.DataContext
{
  /// <summary>
  /// An offset in a document, as a data context value.
  /// </summary>
  public sealed class DocumentOffset
  {
    [NotNull]
    public readonly IDocument Document;

    public readonly int Value;

    public DocumentOffset([NotNull] IDocument document, int value)
    {
      if (document == null)
        throw new ArgumentNullException("document");
      Document = document;
      Value = value;
    }

    public override string ToString()
    {
      return string.Format("{0} in {1}", Value, Document);
    }
  }
}
