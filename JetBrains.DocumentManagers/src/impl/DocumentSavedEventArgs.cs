/*
 * Event arguments naming the document that was saved; the constructor rejects a null document, so
 * Document is never null.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DocumentModel;

namespace JetBrains.DocumentManagers.impl
{
  public class DocumentSavedEventArgs : EventArgs
  {
    [NotNull] public readonly IDocument Document;

    public DocumentSavedEventArgs([NotNull] IDocument document)
    {
      if (document == null) throw new ArgumentNullException("document");
      Document = document;
    }
  }
}
