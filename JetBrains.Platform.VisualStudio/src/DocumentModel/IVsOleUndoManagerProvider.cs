/*
 * Gives callers the OLE undo manager behind a document, or null when there is none.
 */
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.VsIntegration.DocumentModel
{
  public interface IVsOleUndoManagerProvider
  {
    [CanBeNull]
    IOleUndoManager TryGetOleUndoManager([NotNull] IDocument document);
  }
}
