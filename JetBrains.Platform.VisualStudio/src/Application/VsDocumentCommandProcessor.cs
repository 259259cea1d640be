/*
 * Registers undo/redo handlers with the platform's document command processor and, when the
 * document has a Visual Studio OLE undo manager, also pushes a matching unit into that manager so
 * VS tracks the document's modified state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.CommandProcessing;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.CommandProcessing;
using JetBrains.Util;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.UndoManager;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.VsIntegration.Application
{
    [ShellComponent]
    public class VsDocumentCommandProcessor : DocumentCommandProcessor
    {
        private readonly IVsOleUndoManagerProvider myVsOleUndoManagerProvider;

        public VsDocumentCommandProcessor(ICommandProcessor commandProcessor, IVsOleUndoManagerProvider vsOleUndoManagerProvider)
            : base(commandProcessor)
        {
            myVsOleUndoManagerProvider = vsOleUndoManagerProvider;
        }

        public override void AddUndoRedoHandlers(IDocument document, IEnumerable<IUndoRedoHandler> handlers)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (handlers == null) throw new ArgumentNullException("handlers");

            // The handlers are enumerated once into an array, so the base class and the VS unit
            // receive the same instances even if the source enumerable is lazy.
            var arrayHandlers = handlers.ToArray();

            base.AddUndoRedoHandlers(document, arrayHandlers);

            // make a record in Visual Studio's undo buffer as well.  This will ensure that the "dirtyness" of the document is managed properly.
            var vsUndoManager = document.TryGetOleUndoManager(myVsOleUndoManagerProvider);
            // Documents without an OLE undo manager get only the platform-side record.
            if (vsUndoManager == null)
                return;

            // The unit wraps the same handler array. Calling Do with the VS undo manager hands the
            // unit to Visual Studio.
            var undoUnitWrapper = new HandlersUndoRedoUnit(arrayHandlers);
            undoUnitWrapper.Do(vsUndoManager);
        }
    }
}
