/*
 * Finds a document's OLE undo manager through its Visual Studio text buffer, returning null for
 * documents that are not VsDocumentWhidbey or whose current handler is not buffer-backed.
 */
using JetBrains.Application;
using JetBrains.DocumentModel;
using Microsoft.VisualStudio.OLE.Interop;
using System;

namespace JetBrains.VsIntegration.DocumentModel.Whidbey
{
  [ShellComponent]
  public class VsOleUndoManagerProviderWhidbey : IVsOleUndoManagerProvider
  {
    IOleUndoManager IVsOleUndoManagerProvider.TryGetOleUndoManager(IDocument document)
    {
      // A null document throws, whereas a document of any other kind only yields null.
      if (document == null) throw new ArgumentNullException("document");
      var whidbey = document as VsDocumentWhidbey;
      if (whidbey == null) return null;
      var realValue = whidbey.DocumentOperationsHandler as VsDocumentOperationsHandlerWhidbey;
      if (realValue == null) return null;
      return realValue.VsTextStream.TryGetUndoManager();
    }
  }
}
