/*
 * Mirrors a Visual Studio editor text buffer into a document model document. Initialize seeds the
 * whole document from the editor buffer when one can be opened, and otherwise from the file on
 * disk. While a running-document-table cookie is tracked, TrackBufferChanges pushes its editor
 * buffer into VsTextBuffer, whose per-value bracket subscribes to Changed. Each notification
 * queues its changes, and ExecutePendingChanges later drains the queue and applies each change as
 * an external document change inside a command. The DeleteText, InsertText and ReplaceText
 * overrides express edits as Replace calls on the editor buffer passed in by WithVsBufferWrite.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.CommandProcessing;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.DocumentModel.Transactions;
using JetBrains.ProjectModel;
using JetBrains.TextControl;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.DevTen.Interop.Shim;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;

namespace JetBrains.VsIntegration.DevTen.DocumentModel {
  public class VsDocumentDevTen : VsDocumentCommon {
    /// <summary>
    /// Returned by Moniker; the base constructor is given an empty string instead.
    /// </summary>
    [NotNull] readonly string myMoniker;
    private readonly IThreading myInvocator;
    [NotNull] private readonly IVsEditorAdaptersFactoryService myVsEditorAdaptersFactoryService;
    [NotNull] private readonly ICommandProcessor myCommandProcessor;
    /// <summary>
    /// The editor buffer currently tracked, or null. Each non-null value gets its own lifetime,
    /// during which OnVsTextBufferChanged is subscribed to that buffer's Changed event.
    /// </summary>
    [NotNull] private readonly IProperty<ITextBuffer> VsTextBuffer = new Property<ITextBuffer>("VsTextBuffer");
    /// <summary>
    /// Changes received from Changed events and not yet applied to the document.
    /// </summary>
    [NotNull] readonly List<ITextChange> myPendingChanges = new List<ITextChange>();

    [NotNull] private readonly VSSolutionManager myVSSolutionManager;


    public VsDocumentDevTen(
      [NotNull] VsDocumentManagerDevTen docman, [NotNull] DocumentModelDocumentManagerEvents documentManager,
      [NotNull] DocumentTransactionManager transactionManager,
      [NotNull] string moniker,
      [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService,
      IShellLocks invocator, DocumentChangeManager documentChangeManager,
      ICommandProcessor commandProcessor, VSSolutionManager vsSolutionManager)
      : base(documentManager, transactionManager, "", null, invocator, documentChangeManager) {
      if (moniker == null) throw new ArgumentNullException("moniker");
      
      myMoniker = moniker;
      myInvocator = invocator;
      myCommandProcessor = commandProcessor;
      myVSSolutionManager = vsSolutionManager;
      myVsEditorAdaptersFactoryService = vsEditorAdaptersFactoryService;


      // The second action of the bracket removes the handler when that value's lifetime ends, so a
      // replaced buffer stops feeding changes.
      this.VsTextBuffer.ForEachValue_NotNull(
        EternalLifetime.Instance, (lifetimeBuffer, buffer) =>
                                    lifetimeBuffer.AddBracket(
                                      () => buffer.Changed += OnVsTextBufferChanged,
                                      () => buffer.Changed -= OnVsTextBufferChanged));

      // With tracing on, every change of the tracked buffer value is logged.
      if (TextControlManager.OptionTrace)
        VsTextBuffer.LogChanges(this);
    }

    public void Initialize([NotNull] IProjectFile file) {
      // Stays null when the editor buffer cannot be obtained, which triggers the read from disk
      // below.
      string buffer = null;

      // Takes a read lock; the callback captures the whole current snapshot text.
      this.WithVsBuffer(
        file.Location.FullPath, 
        this.myVSSolutionManager.GetProjectModelSynchronizer(file.GetSolution()).GetHierarchyItemByProjectItem(file, true),
        ReadWrite.Read,
        it => buffer = it.CurrentSnapshot.GetText());

      if (buffer == null)
        buffer = DocumentUtil.ReadTextFromFile(file.Location, true);
      
      
      // Replaces the whole range, from 0 to the current length, with the loaded text, stamped with
      // the next timestamp.
      HandleExternalChange(new DocumentChange(
                                            this, 0, DocumentRange.Length,
                                            buffer,
                                            LastModificationStamp, TextModificationSide.NotSpecified),
                                          TimeStamp.NextValue,
                                          false);
    }

    [NotNull]
    public IDisposable TrackBufferChanges(VSCOOKIE doccookie) {
      
      // Must be called on the dispatcher thread.
      myInvocator.Dispatcher.AssertAccess();

      var table = IVsRunningDocumentTable.Null; 

      var docData = table.GetDocumentInfo_DocData(doccookie);
      var vsTextBuffer = docData as IVsTextBuffer;
      // A document whose data is not a VS text buffer is not tracked; the empty disposable lets
      // the caller treat both outcomes alike.
      if (vsTextBuffer == null)
        return Disposable.Empty;

      var textBuffer = myVsEditorAdaptersFactoryService.GetDocumentBuffer(vsTextBuffer);
      if (textBuffer == null)
        return Disposable.Empty;

      // The returned handle is what the caller disposes to end tracking of this buffer.
      return VsTextBuffer.PushValue(textBuffer);
    }

    /// <summary>
    /// Runs under the reentrancy guard. The queue is copied and cleared before anything is applied,
    /// so changes that arrive meanwhile wait for the next run. Each change maps directly, e.g.
    /// replacing 2 characters at new position 10 with "abc" becomes a change at offset 10, old
    /// length 2, text "abc". A failing change is logged and the rest are still applied.
    /// </summary>
    [Guard(Rgc.Guarded)]
    void ExecutePendingChanges() {
      myInvocator.LogAssertGuarded();
      
      var changes = myPendingChanges.ToArray();
      myPendingChanges.Clear();

      changes.ForEach(
        (change) => Logger.Catch(
          "Failed to fire the document change.",
          () => 
                myCommandProcessor.WithCommand("OnChangeStreamText", () =>
            HandleExternalChange(new DocumentChange(
                                                  this, change.NewPosition, change.OldLength,
                                                  change.NewText,
                                                  LastModificationStamp,
                                                  TextModificationSide.NotSpecified),
                                                TimeStamp.NextValue,
                                                false))));

    }

    /// <summary>
    /// Only queues the changes; applying them is left to ExecutePendingChanges, which the invocator
    /// either runs at once or queues.
    /// </summary>
    void OnVsTextBufferChanged(object sender, TextContentChangedEventArgs args) {
      myPendingChanges.AddRange(args.Changes);
      
      myInvocator.ExecuteOrQueue("ExecutePendingChanges", ExecutePendingChanges);
    }
    private enum ReadWrite {Read, Write}


    /// <summary>
    /// Opens the document in the running document table with a read or edit lock, resolves its
    /// editor buffer, passes it to the callback and releases the lock without saving. Returns false
    /// when not on the dispatcher thread, when registration fails, or when the document data has no
    /// editor buffer. An exception from the callback is logged and true is still returned.
    /// </summary>
    bool WithVsBuffer([NotNull] string moniker, [NotNull] VsHierarchyItem hitem,
                          ReadWrite rw, [NotNull] Action<ITextBuffer> FBuffer) {
      if (moniker == null) throw new ArgumentNullException("moniker");
      if (hitem == null) throw new ArgumentNullException("hitem");
      if (FBuffer == null) throw new ArgumentNullException("FBuffer");

      var table = IVsRunningDocumentTable.Null;

      // Off the dispatcher thread nothing is attempted, so Initialize falls back to reading the
      // file.
      if (!myLocks.Dispatcher.CheckAccess())
        return false;

      object docData;
      VSCOOKIE doccookie;
      // The hierarchy item returned by the lookup is not needed.
      VsHierarchyItem _;

      try {
        table.FindOrRegisterAndLockDocument(
          rw == ReadWrite.Write
            ? VSRDTFLAGS.RDT_EditLock
            : VSRDTFLAGS.RDT_ReadLock,
          moniker,
          hitem,
          out _,
          out docData,
          out doccookie);
      } catch (Exception ex) {
        Logger.LogException("Could not register and lock document.", ex);
        return false;
      }

      try {
        var vsTextBuffer = docData as IVsTextBuffer;
        var textBuffer = vsTextBuffer == null ? null : myVsEditorAdaptersFactoryService.GetDocumentBuffer(vsTextBuffer);

        // Returning here still runs the finally block, so the lock taken above is released.
        if (textBuffer == null)
          return false;

        FBuffer(textBuffer);
      } catch (Exception e) {
        Logger.LogException(e);
      } finally {
        // Pairs with the lock taken above and releases it without saving the document.
        table.UnlockDocument(
          VSRDTFLAGS.RDT_Unlock_NoSave | VSRDTFLAGS.RDT_RequestUnlock,
          doccookie);
      }

      return true;
    }

    void WithVsBufferWrite([NotNull] Action<ITextBuffer> FBuffer) {
      IProjectFile file = null;
      if (file == null)
        throw new InvalidOperationException(string.Format("The project file is no more available for our document."));

      if (!this.WithVsBuffer(file.Location.FullPath,
        this.myVSSolutionManager.GetProjectModelSynchronizer(file.GetSolution()).GetHierarchyItemByProjectItem(file, true),
        ReadWrite.Write,
        FBuffer)) {
        // Unlike WithVsBuffer, a false result is turned into an exception here.
        throw new InvalidOperationException(string.Format("Could not get a VS Text Buffer for writing."));
      }
    }

    public override bool ContainsReadOnlyRegions() {
      return false;
    }

    public override void DeleteText(TextRange fromRange, TextModificationSide modificationSide) {
      // Deletion is a replace of the range with the empty string.
      WithVsBufferWrite(buffer => buffer.Replace(fromRange.ToSpan(), ""));
    }

    public override void InsertText(int offset, [NotNull] string text, TextModificationSide modificationSide) {
      if (text == null) throw new ArgumentNullException("text");
      
      // Insertion is a zero-length replace, e.g. offset 5 with "x" replaces the empty span
      // starting at 5.
      WithVsBufferWrite(buffer => buffer.Replace(new Microsoft.VisualStudio.Text.Span(offset, 0), text));
    }

    public override void ReplaceText(TextRange atRange, [NotNull] string text) {
      if (text == null) throw new ArgumentNullException("text");

      WithVsBufferWrite(buffer => buffer.Replace(atRange.ToSpan(), text));
    }

    public override string Moniker {
      get { return myMoniker; }
    }
  }
}
