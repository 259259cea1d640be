/*
 * Adds an extension that fetches a document's OLE undo manager from a supplied provider,
 * validating both arguments first.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.VsIntegration.DocumentModel
{
  public static class IDocumentEx
  {
    /// <summary>
    /// May return null when the provider has no undo manager for the document.
    /// </summary>
    [CanBeNull]
    public static IOleUndoManager TryGetOleUndoManager([NotNull] this IDocument document, [NotNull] IVsOleUndoManagerProvider vsOleUndoManagerProvider)
    {
      if (document == null) throw new ArgumentNullException("document");
      if (vsOleUndoManagerProvider == null) throw new ArgumentNullException("vsOleUndoManagerProvider");
      return vsOleUndoManagerProvider.TryGetOleUndoManager(document);
    }
  }
}
