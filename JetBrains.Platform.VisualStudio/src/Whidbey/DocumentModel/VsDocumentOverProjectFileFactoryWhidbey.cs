/*
 * Builds the document for a project file with a file system operations handler, and attaches it to
 * the editor's text buffer when that file is already open. The buffer is found in two steps:
 * project file to document cookie, then cookie to text buffer data. The handler and document
 * reference each other, so the handler is created first, the document takes it in its constructor,
 * and SetDocument links it back. Attaching runs only on the dispatcher thread; from another thread
 * an exception is logged and the document is returned without the buffer.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.FileSystemTracker;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentManagers.Transactions;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Transaction;
using JetBrains.TextControl.Markup;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Whidbey.DocumentModel
{
  [SolutionComponent]
  public class VsDocumentOverProjectFileFactoryWhidbey : StandaloneDocumentOverProjectFileFactory
  {
    private readonly DocumentModelDocumentManagerEvents myDocumentManagerEvents;
    private readonly IVsFileChangeEx myVsFileChangeEx;
    private readonly MapVsCookieToProjectFile myMapping;
    private readonly VsDocumentManagerSynchronization myVsDocumentManagerSynchronization;
    private readonly DocumentToProjectFileMappingStorage myDocumentToProjectFileMappingStorage;
    private readonly VsCommandProcessor myVsCommandProcessor;
    private readonly IFileSystemTracker myFileSystemTracker;
    private readonly IDocumentMarkupManager myDocumentMarkupManager;

    public VsDocumentOverProjectFileFactoryWhidbey(IShellLocks locks, DocumentModelDocumentManagerEvents documentManagerEvents, IVsFileChangeEx vsFileChangeEx, IEnsureWritableHandler ensureWritableHandler,
      DocumentChangeManager documentChangeManager, MapVsCookieToProjectFile mapping, 
      DocumentToProjectFileMappingStorage documentToProjectFileMappingStorage, VsDocumentManagerSynchronization vsDocumentManagerSynchronization,
      VsCommandProcessor vsCommandProcessor, IFileSystemTracker fileSystemTracker, IDocumentMarkupManager documentMarkupManager)
      : base(ensureWritableHandler, locks, documentChangeManager)
    {
      myDocumentManagerEvents = documentManagerEvents;
      myVsFileChangeEx = vsFileChangeEx;
      myMapping = mapping;
      myDocumentToProjectFileMappingStorage = documentToProjectFileMappingStorage;
      myVsDocumentManagerSynchronization = vsDocumentManagerSynchronization;
      myVsCommandProcessor = vsCommandProcessor;
      myFileSystemTracker = fileSystemTracker;
      myDocumentMarkupManager = documentMarkupManager;
    }

    protected override IDocument CreateNewDocumentCore(IProjectFile projectFile, SolutionDocumentTransactionManager documentTransactionManager)
    {
      if (projectFile == null)
        throw new ArgumentNullException("projectFile");

      VSCOOKIE docCookie = myMapping.TryMapProjectFileToDocCookie(projectFile);

      // Stays IVsTextBuffer.Null when there is no valid cookie or no buffer data for it, which
      // skips the attach step at the end.
      IVsTextBuffer vsTextBufferFromProjectFileFound = IVsTextBuffer.Null;
      
      if (docCookie != VSCOOKIE.Invalid)
      {
        VsTextBufferData data = myMapping.TryGetTextBufferDataByDocCookie(docCookie);
        if (data != null)
        {
          vsTextBufferFromProjectFileFound = data.TextBuffer;
        }
      }

      // The handler is created before the document because the document's constructor needs it.
      var handler = new FileSystemDocumentOperationsHandlerWhidbey(projectFile, myLocks);

      
      // The ensure-writable cookie covers only this project file and is passed as a delegate, so
      // it is built only when the document invokes it.
      VsDocumentWhidbey vsDocument = new VsDocumentWhidbey(myDocumentManagerEvents, documentTransactionManager, handler,
        delegate { return myEnsureWritableHandler.CreateCollection().AddFiles(projectFile).CreateCookie(); },
        myLocks, myDocumentChangeManager, myDocumentMarkupManager);

      // The detected encoding is applied only when the handler found one; otherwise the encoding
      // set by the constructor stays.
      if (handler.DetectedEncoding != null)
      {
        vsDocument.Encoding = handler.DetectedEncoding;
      }

      handler.SetDocument(vsDocument);

      // The document's modification stamp starts equal to the project file's in-memory stamp.
      vsDocument.LastModificationStamp = projectFile.LastInMemoryModificationStamp;


      if (vsTextBufferFromProjectFileFound.IsNotNull)
      {
        // Off the dispatcher thread the exception is created and logged but not thrown, so the
        // caller still gets a usable document that is not attached to the editor buffer.
        if (!myLocks.Dispatcher.CheckAccess())
        {
          InvalidOperationException invalidOperationException = new InvalidOperationException("The document operation handler could not be switched to Visual Studio from a non-primary thread.");
          Logger.LogException(invalidOperationException);
        }
        else
          vsDocument.AttachToVsTextBuffer(vsTextBufferFromProjectFileFound, true, myVsFileChangeEx, myVsDocumentManagerSynchronization, myDocumentToProjectFileMappingStorage, myVsCommandProcessor, myFileSystemTracker);
      }

      return vsDocument;
    }
  }
}
