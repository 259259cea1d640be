/*
 * Keeps a document's text in step with a swappable operations handler, which is either one backed
 * by a Visual Studio text buffer or one backed by the file system. The constructor seeds the text
 * from the first handler. AttachToVsTextBuffer builds a buffer-backed handler and either installs
 * it at once or parks it as pending while the buffer reports empty text.
 * SetDocumentOperationsHandler disposes the old handler, switches, raises OnImplementationSwitch
 * and pushes any text difference in as one whole-document external change. Whole-document
 * read-only requests go into a collection shared with the current buffer-backed handler, and
 * Dispose releases both the current and the pending handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.DocumentModel.Transactions;
using JetBrains.Application.FileSystemTracker;
using JetBrains.ProjectModel;
using JetBrains.TextControl.Markup;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.VsIntegration.Application;
using JetBrains.Util.Special;
using JetBrains.DataFlow;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.Markup;
using JetBrains.VsIntegration.Whidbey.DocumentModel;

namespace JetBrains.VsIntegration.DocumentModel.Whidbey
{
  public class VsDocumentWhidbey : VsDocumentCommon, IDisposable
  {
    /// <summary>
    /// Receives the encoding out-parameter of GetText in the base-constructor call, where only
    /// static members can be referenced; the instance Encoding is set separately in the constructor
    /// body.
    /// </summary>
    [CanBeNull] static Encoding ourDummyEncoding;

    IDocumentOperationsHandlerWhidbey myDocumentOperationsHandler;
    readonly IDocumentMarkupManager myDocumentMarkupManager;
    /// <summary>
    /// Each whole-document MakeReadonly adds one object for the life of its returned handle; the
    /// DocumentOperationsHandler setter hands this collection to buffer-backed handlers.
    /// </summary>
    readonly ICollectionEvents<object> myReadOnlyLockRequests = new CollectionEvents<object>("VsDocumentWhidbey.ReadOnlyLockRequests");

    /// <summary>
    /// Both signals are wired in the constructor to flow into the matching signals of the document
    /// manager events.
    /// </summary>
    [NotNull] public readonly ISignal<JetTuple<TextRange, int>> AfterReplaceStream = new Signal<JetTuple<TextRange, int>>("VsDocumentWhidbey.AfterReplaceStream");
    [NotNull] public readonly ISignal<JetTuple<TextRange, int>> BeforeReplaceStream = new Signal<JetTuple<TextRange, int>>("VsDocumentWhidbey.BeforeReplaceStream");


    public VsDocumentWhidbey(
      DocumentModelDocumentManagerEvents documentManager,
      DocumentTransactionManager transactionManager,
      IDocumentOperationsHandlerWhidbey documentOperationsHandler,
      [NotNull] Func<IDocument, ModificationCookie> ensureWritableHandler,
      IShellLocks locks,
      DocumentChangeManager documentChangeManager,
      IDocumentMarkupManager documentMarkupManager
      )
      : base(documentManager, transactionManager, documentOperationsHandler.GetText(out ourDummyEncoding), ensureWritableHandler, locks, documentChangeManager)
    {
      myDocumentMarkupManager = documentMarkupManager;

      DocumentOperationsHandler = documentOperationsHandler;
      // Only a file-system handler supplies a detected encoding; for any other handler type the
      // cast gives null and the lambda is not run.
      Encoding = (documentOperationsHandler as FileSystemDocumentOperationsHandlerWhidbey).IfNotNull(fsdoh => fsdoh.DetectedEncoding);

      BeforeReplaceStream.FlowInto(documentManager.BeforeReplaceStream);
      AfterReplaceStream.FlowInto(documentManager.AfterReplaceStream);
    }


    public IDocumentOperationsHandlerWhidbey DocumentOperationsHandler
    {
      get { return myDocumentOperationsHandler; }
      // Setting the handler also points a buffer-backed handler at the shared read-only lock
      // collection and republishes PersistDocData from that buffer, or null for other handler
      // types.
      private set
      {
        myDocumentOperationsHandler = value;

        var realValue = value as VsDocumentOperationsHandlerWhidbey;
        if (realValue != null) realValue.UserReadOnlyLocks.Value = myReadOnlyLockRequests;
        PersistDocData.Value = realValue != null ? realValue.VsTextStream.RawNotNull as IVsPersistDocData2 : null;
      }
    }


    /// <summary>
    /// Holds a buffer-backed handler that AttachToVsTextBuffer has built but not installed because
    /// the buffer's text was empty.
    /// </summary>
    public VsDocumentOperationsHandlerWhidbey PendingVsDocumentOperationsHandler { get; set; }


    public bool ContainsPendingChanges()
    {
      return DocumentOperationsHandler.ContainsPendingChanges;
    }


    public void ExecutePendingChanges()
    {
      DocumentOperationsHandler.ExecutePendingChanges();
    }


    /// <summary>
    /// Throws when the current handler is not buffer-backed, including while a buffer handler is
    /// only pending.
    /// </summary>
    [NotNull]
    public IVsTextBuffer GetVsTextStream()
    {
      var result = TryGetVsTextStream();
      if (result.IsNull)
        throw new InvalidOperationException("The VS Document is not attached to a VS Text Stream at the moment.");
      return result;
    }


    public void OnCloseInEditor(IProjectFile projectFile)
    {
      // Returns the document to file-backed storage; passing false means the reload runs under a
      // write lock and is reported as a non-creating change.
      var documentOperationsHandler = new FileSystemDocumentOperationsHandlerWhidbey(projectFile, myLocks);
      documentOperationsHandler.SetDocument(this);
      SetDocumentOperationsHandler(documentOperationsHandler, false);
    }


    public void AttachToVsTextBuffer(
      [NotNull] IVsTextBuffer textStream,
      bool isCreatingDocument,
      IVsFileChangeEx vsFileChangeEx,
      VsDocumentManagerSynchronization vsDocumentManagerSynchronization,
      DocumentToProjectFileMappingStorage documentToProjectFileMappingStorage,
      VsCommandProcessor vsCommandProcessor,
      IFileSystemTracker fileSystemTracker)
    {
      textStream.AssertNotNull();

      var documentOperationsHandler = DocumentOperationsHandler as VsDocumentOperationsHandlerWhidbey;
      // Attaching to the buffer already in use, whether current or pending, is a no-op, so
      // repeated calls create no duplicate handlers.
      if (documentOperationsHandler != null && documentOperationsHandler.VsTextStream == textStream)
        return;
      var newDocumentOperationsHandler = PendingVsDocumentOperationsHandler;
      if (newDocumentOperationsHandler != null && newDocumentOperationsHandler.VsTextStream == textStream)
        return;

      newDocumentOperationsHandler = new VsDocumentOperationsHandlerWhidbey(
        textStream,
        myLocks,
        vsFileChangeEx,
        vsDocumentManagerSynchronization,
        vsCommandProcessor,
        fileSystemTracker,
        documentToProjectFileMappingStorage);
      newDocumentOperationsHandler.SetDocument(this);

      Encoding notUsedEncoding;
      var newText = newDocumentOperationsHandler.GetText(out notUsedEncoding);

      var oldText = GetText();

      // Empty buffer text is installed at once only while creating a document that is itself
      // empty: creating with old "" and new "" switches now, while not creating with new "" always
      // goes pending. Any earlier pending handler is disposed before being replaced.
      if (newText == string.Empty && (!isCreatingDocument || oldText != string.Empty))
      {
        if(PendingVsDocumentOperationsHandler != null)
          PendingVsDocumentOperationsHandler.Dispose();
        PendingVsDocumentOperationsHandler = newDocumentOperationsHandler;
      }
      else
      {
        SetDocumentOperationsHandler(newDocumentOperationsHandler, isCreatingDocument);
      }
    }


    public void SetDocumentOperationsHandler(IDocumentOperationsHandlerWhidbey value, bool creatingDocument)
    {
      // Both texts are read before the switch so the comparison is between the current document
      // content and what the new handler holds.
      var oldText = GetText();
      Encoding notUsedEncoding;
      var newText = value.GetText(out notUsedEncoding);

      // Passing the handler already installed skips disposal and the switch event but still runs
      // the text sync below.
      if (!ReferenceEquals(DocumentOperationsHandler, value))
      {
        var disposable = DocumentOperationsHandler as IDisposable;
        if (disposable != null)
          disposable.Dispose();

        DocumentOperationsHandler = value;
        // A null encoding from the new handler keeps the previous Encoding.
        if (notUsedEncoding != null)
          Encoding = notUsedEncoding;

        if (OnImplementationSwitch != null)
          OnImplementationSwitch(this, EventArgs.Empty);
      }

      // The whole range from 0 to the current length is replaced with the new text; the write lock
      // is taken only when not creating a document, and the same flag goes to
      // HandleExternalChange.
      if (oldText != newText)
        ExpectCallbacksFromUnderlyingStore(() =>
                                           {
                                             using (!creatingDocument ? myLocks.UsingWriteLock() : Disposable.Empty)
                                               HandleExternalChange(new DocumentChange(this, 0, GetTextLength(), newText, LastModificationStamp), TimeStamp.NextValue, !creatingDocument);
                                           });
    }


    [CanBeNull]
    public IVsTextBuffer TryGetVsTextStream()
    {
      var documentOperationsHandler = DocumentOperationsHandler as VsDocumentOperationsHandlerWhidbey;
      return documentOperationsHandler != null ? documentOperationsHandler.VsTextStream : IVsTextBuffer.Null;
    }


    public event EventHandler OnImplementationSwitch;


    [Conditional("JET_MODE_ASSERT")]
    private static void AssertIsLoadCompleted()
    {
    }


    /// <summary>
    /// Disposes and clears the pending handler; does nothing when none is pending.
    /// </summary>
    internal void DisposePendingVsDocumentOperationsHandler()
    {
      if (PendingVsDocumentOperationsHandler != null)
      {
        PendingVsDocumentOperationsHandler.Dispose();
        PendingVsDocumentOperationsHandler = null;
      }
    }


    public override bool ContainsReadOnlyRegions()
    {
      return DocumentOperationsHandler.ContainsReadOnlyRegions();
    }


    protected override void ApplyInternalDocumentChange(DocumentChange documentChange, bool underWriteLock, int timestamp)
    {
      // Internal edits are forwarded to the handler's ReplaceText under a write lock taken here
      // whatever underWriteLock says.
      using (myLocks.UsingWriteLock())
      {
        DocumentOperationsHandler.ReplaceText(documentChange.OldExtent, documentChange.NewText);
      }
    }

    public override void Dump(TextWriter to)
    {
      DocumentOperationsHandler.Dump(to);
    }

    #region IDocument Members

    public override string GetLineText(Int32<DocLine> lineNumber)
    {
      return base.GetLineText(lineNumber);
    }

    public override string GetText()
    {
      return base.GetText();
    }

    public override string GetText(TextRange fromRange)
    {
      return base.GetText(fromRange);
    }

    public override int GetTextLength()
    {
      return base.GetTextLength();
    }

    public override IDisposable MakeReadonly(TextRange range)
    {
      // A whole-document request becomes an entry in the shared lock collection that is removed
      // when the returned handle is disposed; any other range goes to the document's markup model,
      // which must implement IVsDocumentMarkup or the cast throws.
      if (range == DocumentRange)
        return Lifetimes.CreateAtomic(life => myReadOnlyLockRequests.Add(life, new object()));

      return ((IVsDocumentMarkup) myDocumentMarkupManager.GetMarkupModel(this)).MakeReadonly(range);
    }

    /// <summary>
    /// Gets the moniker.
    /// </summary>
    /// <value>The moniker.</value>
    public override string Moniker
    {
        get {
          // Off the dispatcher thread a placeholder string is returned instead of reading the
          // handler.
          if (!myLocks.Dispatcher.CheckAccess()) 
            return "<WrongThread>";
          else
          {
            return DocumentOperationsHandler.Moniker;  
          }
        }
    }


    #endregion


    /// <summary>
    /// Releases the installed handler when it is disposable and then any pending one.
    /// </summary>
    public void Dispose()
    {
      var disposable = DocumentOperationsHandler as IDisposable;
      if (disposable != null)
        disposable.Dispose();
      DisposePendingVsDocumentOperationsHandler();
    }
  }
}
