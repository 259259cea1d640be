/*
 * Keeps a document object and a Visual Studio text buffer in step in both directions. The
 * constructor attaches to the buffer: it subscribes to the buffer's data, stream and line events,
 * publishes the document on the buffer, and ties a set of read-only locks to the buffer's user
 * read-only flag. Every attach step is registered on Disposables, and Dispose undoes them. Buffer
 * edits arrive in OnChangeStreamText: expected ones are applied at once, and the rest are queued
 * for ExecutePendingChanges. Our own edits go through ReplaceText. When lengths disagree,
 * SynchronizeDocument copies the whole buffer text into the document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.CommandProcessing;
using JetBrains.Application.FileSystemTracker;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.Threading;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using JetBrains.VsIntegration.Infra;
using JetBrains.VsIntegration.Interop.Declarations.TextManager;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.Whidbey.DocumentModel;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IVsTextBuffer = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextBuffer;
using BUFFERSTATEFLAGS = JetBrains.VsIntegration.Interop.Declarations.TextManager.BUFFERSTATEFLAGS;

namespace JetBrains.VsIntegration.DocumentModel
{
  public class VsDocumentOperationsHandlerWhidbey : IDocumentOperationsHandlerWhidbey, IDisposable, IVsTextBufferDataEvents, IVsTextStreamEvents, IVsTextLinesEvents
  {
    /// <summary>
    /// Lifetime that owns every attach step; terminating it in Dispose runs the closing side of
    /// each bracket and action registered on it.
    /// </summary>
    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables = Lifetimes.Define (EternalLifetime.Instance);

    [NotNull]
    private readonly List<ExpectedChange> myExpectedVsCallbacksForOurActivity = new List<ExpectedChange> ();

    /// <summary>
    /// Set by OnLoadCompleted; OnChangeLineText ignores events until then.
    /// </summary>
    private bool myIsLoadCompleted;
    /// <summary>
    /// Holds the cookie from pushing the document onto the buffer's JetDocument; Clear then Put
    /// replaces the previous push, so only the latest document stays advertised.
    /// </summary>
    private readonly SingleDisposable myJetDocumentAdvertisedToVsTextStream = new SingleDisposable ();

    [CanBeNull]
    private string myMruMonikerString;

    [NotNull]
    private readonly Queue<JetTuple<TextRange, TextRange>> myPendingStreamChanges = new Queue<JetTuple<TextRange, TextRange>> ();

    /// <summary>
    /// True only while ReplaceText rewrites the whole stream, so OnChangeStreamText ignores the
    /// callback that rewrite produces.
    /// </summary>
    private bool mySynchronizationChange;
    private VsDocumentWhidbey myVsDocument;
    private IVsTextBuffer myVsTextStream;
    private readonly IShellLocks myLocks;
    private readonly VsDocumentManagerSynchronization myVsDocumentManagerSynchronization;
    [CanBeNull]
    private readonly DocumentToProjectFileMappingStorage myDocumentToProjectFileMappingStorage;

    private readonly VsCommandProcessor myVsCommandProcessor;
    private readonly IFileSystemTracker myFileSystemTracker;

    [NotNull]
    public readonly IProperty<ICollectionEvents<object>> UserReadOnlyLocks = new Property<ICollectionEvents<object>> ("User Read Only Locks");

    public VsDocumentOperationsHandlerWhidbey([NotNull] IVsTextBuffer vsTextStream, [NotNull] IShellLocks locks, IVsFileChangeEx vsFileChangeEx, VsDocumentManagerSynchronization vsDocumentManagerSynchronization, VsCommandProcessor vsCommandProcessor, IFileSystemTracker fileSystemTracker, [Optional, CanBeNull] DocumentToProjectFileMappingStorage documentToProjectFileMappingStorage)
    {
      if (locks == null)
        throw new ArgumentNullException ("locks");
      // The buffer is checked by assertion, while locks throws.
      vsTextStream.AssertNotNull();

      myLocks = locks;
      myVsDocumentManagerSynchronization = vsDocumentManagerSynchronization;
      myDocumentToProjectFileMappingStorage = documentToProjectFileMappingStorage;
      myVsCommandProcessor = vsCommandProcessor;
      myFileSystemTracker = fileSystemTracker;

      // Registered so the advertised document is withdrawn on dispose.
      Disposables.Add (myJetDocumentAdvertisedToVsTextStream);
      Disposables.AddAction(() => Logger.LogMessage(LoggingLevel.VERBOSE, "VSDocumentOperationsHandler::Dispose, id:{0}, text stream:{1}", GetHashCode(), myVsTextStream.GetHashCode()));

      // Must run before Init_ReadOnlyBuffer, because it assigns myVsTextStream, which Moniker
      // reads when the file-change subscription is made.
      Init_ConnectToStream (vsTextStream);
      Init_ReadOnlyBuffer(vsTextStream, vsFileChangeEx);
    }

    public IVsTextBuffer VsTextStream
    {
      get { return myVsTextStream; }
    }

    public bool IsExpectingChangeCallbackForOurActivity (TextRange? oldrange, TextRange? newrange)
    {
      // Returns true when an unguarded callback is expected, and false when nothing is expected. A
      // null old range matches any expectation, which is how OnLoadCompleted calls it. Otherwise
      // an entry matches when its old range is null or both ranges are equal. Example: an entry
      // (0..5, 0..3) matches a callback with old 0..5 and new 0..3 only.
      if (myVsDocumentManagerSynchronization.UnguardedCallbacks.IsExpectingUnguardedCallback)
        return true;
      if (myExpectedVsCallbacksForOurActivity.Count == 0)
        return false;
      if (oldrange == null)
        return true;
      return myExpectedVsCallbacksForOurActivity.Any (expect => expect.OldRange == null || (expect.OldRange == oldrange && expect.NewRange == newrange));
    }

    [NotNull]
    internal string DoGetText (int start, int len)
    {
      myVsTextStream.AssertNotNull();
      try
      {
        // A length of -1 means up to the end; with size 100 and start 10, len becomes 90.
        if (len == -1)
          len = myVsTextStream.GetSize() - start;

        return myVsTextStream.GetStream(TextRange.FromLength(start, len));
      }
      catch (Exception ex)
      {
        // Errors are logged and an empty string is returned, so callers never see the exception.
        Logger.LogException(ex);
        return string.Empty;
      }
    }

    private string GetMonikerShort()
    {
      // Returns the file name part when the moniker parses as a path, otherwise the whole moniker;
      // used only in log lines.
      string longName = myVsDocument.Moniker;
      var path = FileSystemPath.TryParse(longName);
      return path.IsEmpty ? longName : path.Name;
    }

    private void Init_ConnectToStream(IVsTextBuffer vsTextStream)
    {
      vsTextStream.AssertNotNull();

      // Each AddBracket runs its first action now and its second on termination; this asserts
      // dispatcher access at both attach and detach.
      Disposables.AddBracket(() => myLocks.Dispatcher.AssertAccess(), () => myLocks.Dispatcher.AssertAccess());

      if (DocumentManager.OptionTrace)
        Disposables.AddBracket(() => Logger.LogMessage("{0}: Attaching", myVsDocument), () => Logger.LogMessage("{0}: Detaching", myVsDocument));

      // Reset to Null on termination, which makes the IsNull checks in Moniker and
      // OnChangeLineText take effect after dispose.
      Disposables.AddBracket(() => myVsTextStream = vsTextStream, () => myVsTextStream = IVsTextBuffer.Null);

      // Read only for its side effect: it fills myMruMonikerString while the buffer is attached,
      // so the name stays available after detach.
      Moniker.With(EmptyAction<string>.Instance);

      Disposables.AddBracket(() => Logger.LogMessage(LoggingLevel.VERBOSE, "VSDocumentOperationsHandler::ConnectToStream, id {0} text stream:{1}", GetHashCode(), vsTextStream.GetHashCode()), () => Logger.LogMessage(LoggingLevel.VERBOSE, "VSDocumentOperationsHandler::DisconnetFromStream, id {0} text stream:{1}", GetHashCode(), myVsTextStream.GetHashCode()));

      Disposables.AddAction(() => myPendingStreamChanges.Clear());

      // Subscribes this object to the three buffer event interfaces; each cookie is released on
      // termination.
      Disposables.Add(ConnectionPointVsCookie<IVsTextBufferDataEvents>.CreateSingleThreaded (myVsTextStream.GetConnectionPointContainerVs(), this, myLocks));
      Disposables.Add(ConnectionPointVsCookie<IVsTextStreamEvents>.CreateSingleThreaded (myVsTextStream.GetConnectionPointContainerVs(), this, myLocks));
      Disposables.Add(ConnectionPointVsCookie<IVsTextLinesEvents>.CreateSingleThreaded (myVsTextStream.GetConnectionPointContainerVs(), this, myLocks));

      IDisposable pushCookie;
      // The push cookie is kept both in the holder, so SetDocument can replace it, and in
      // Disposables, so it is undone on dispose.
      myJetDocumentAdvertisedToVsTextStream.Clear ().Put (pushCookie = vsTextStream.JetDocument.PushValue<IDocument> (myVsDocument));
      Disposables.Add (pushCookie);
    }

    private void Init_ReadOnlyBuffer (IVsTextBuffer vsTextStream, IVsFileChangeEx vsFileChangeEx)
    {
      // On the text buffer we hold the read-only lock as long as we have the corresponding collection non-empty.

      var locks = new CollectionEvents<object>(Disposables, "AllReadOnlyLocks", new JetHashSet<object>(), true);

      Func<bool> FShouldBeReadOnly = () => locks.Count > 0;

      // True while the handler below writes state flags; FileChanged skips FUpdateForeignLock
      // during that window.
      bool isMakingChanges = false;
      locks.AddRemove.Advise_NoAcknowledgement (Disposables, args =>
      {
        // Potential recusion here.
        isMakingChanges = true;
        try
        {
          // With any lock present, BSF_USER_READONLY is added to the current flags; otherwise only
          // the three listed bits survive, which clears the user read-only bit and every other
          // bit.
          var flags = vsTextStream.GetStateFlags();
          if (FShouldBeReadOnly())
            flags |= BUFFERSTATEFLAGS.BSF_USER_READONLY;
          else
          {
            // Throw out all bits but these.
            flags &= BUFFERSTATEFLAGS.BSF_FILESYS_READONLY | BUFFERSTATEFLAGS.BSF_MODIFIED | BUFFERSTATEFLAGS.BSF_RESERVED;
          }
          vsTextStream.SetStateFlags (flags);
        }
        finally { isMakingChanges = false; }
      });

      // Each Next call ends the lifetime started by the previous call, removing whatever lock was
      // added under it.
      var disForeignLock = new SequentialLifetimes (Disposables);

      Action FUpdateForeignLock = () =>
        {
          // Reconciles the lock set with a flag changed outside this code. Example: the flag is
          // set with no locks, so a placeholder lock is added. Later the flag is cleared while the
          // placeholder is the only lock, so Next ends its lifetime, the set empties, and the
          // handler above rewrites the flags.
          var bHasReadOnlyLock = (vsTextStream.GetStateFlags() & BUFFERSTATEFLAGS.BSF_USER_READONLY) != 0;
          if (bHasReadOnlyLock != FShouldBeReadOnly())
          {
            disForeignLock.Next (lifeNext =>
              {
                if (bHasReadOnlyLock)
                  locks.Add (lifeNext, new object());
              });
          }
        };

      // ReSharper disable AccessToModifiedClosure
      uint dwFileChangeCookie = 0;

      var FileChanged = new Action(() =>
        JetBrains.Util.Special.GeneralUtil.If (
          !isMakingChanges,
          FUpdateForeignLock));

      // File-change notifications for the buffer's moniker call FileChanged, and the cookie is
      // released on termination.
      Disposables.AddBracket (
        () => vsFileChangeEx.AdviseFileChange(Moniker, 1, new FileChangedEvents(FileChanged), out dwFileChangeCookie),
        () => vsFileChangeEx.UnadviseFileChange(dwFileChangeCookie)
      );
      // Brings the lock set in line with the flag the buffer has when attached.
      FUpdateForeignLock();

      UserReadOnlyLocks.ForEachValue_NotNull (Disposables, (lifetimeUserlocks, userlocks) =>
        {
          // The lock recipient may or may not ever release these locks
          userlocks.BridgeInto (lifetimeUserlocks, locks).With (bridge => bridge.AllowForeignTargetRemovals = true);
        });
    }

    /// <summary>
    /// A class with no Equals override, so List.Remove drops this exact instance even when another
    /// entry has the same ranges.
    /// </summary>
    private class ExpectedChange
    {
      public readonly TextRange? NewRange;
      public readonly TextRange? OldRange;

      public ExpectedChange (TextRange? oldrange, TextRange? newrange)
      {
        OldRange = oldrange;
        NewRange = newrange;
      }
    }

    /// <summary>
    /// Adapts file-change events to a callback; directory events are ignored.
    /// </summary>
    private class FileChangedEvents : IVsFileChangeEvents
    {
      private readonly Action myFFileChanged;

      public FileChangedEvents([NotNull] Action FFileChanged)
      {
        if (FFileChanged == null)
          throw new ArgumentNullException ("FFileChanged");

        myFFileChanged = FFileChanged;
      }

      #region IVsFileChangeEvents Members

      int IVsFileChangeEvents.DirectoryChanged(string pszDirectory)
      {
        return VSConstants.S_OK;
      }

      int IVsFileChangeEvents.FilesChanged(uint cChanges, string[] rgpszFile, uint[] rggrfChange)
      {
        // Exceptions from the callback are logged by Logger.Catch, and S_OK is returned in every
        // case.
        Logger.Catch (myFFileChanged);
        return VSConstants.S_OK;
      }

      #endregion
    }

    /// <summary>
    /// Updates Jet buffer with change made in Vs.
    /// </summary>
    private bool OnChangeStreamTextCore(TextRange oldrange, TextRange newrange)
    {
      myVsTextStream.AssertNotNull();

      // Check actual change.
      int reflectedLength = myVsDocument.Buffer.Length;
      int streamLength = myVsTextStream.GetSize();
      bool reflectedCorrect = true;

      // Example: document length 100, old length 5, new length 8; the buffer must be 103 long.
      reflectedCorrect &= reflectedLength + newrange.Length - oldrange.Length == streamLength;
// ReSharper disable RedundantOverflowCheckingContext
      reflectedCorrect &= newrange.EndOffset <= streamLength;
// ReSharper restore RedundantOverflowCheckingContext
      if (reflectedCorrect)
      {
        var newText = this.DoGetText (newrange.StartOffset, newrange.Length);

        var stampNew = TimeStamp.NextValue;
        var change = new DocumentChange(myVsDocument, oldrange.StartOffset, oldrange.Length, newText, myVsDocument.LastModificationStamp, TextModificationSide.NotSpecified);

        // The change runs inside a command and inside ExpectCallbacksFromUnderlyingStore on the
        // document.
        myVsCommandProcessor.WithCommand ("OnChangeStreamText", () =>
          myVsDocument.ExpectCallbacksFromUnderlyingStore (() => myVsDocument.HandleExternalChange (change, stampNew, false)));
        return true;
      }

      SynchronizeDocument();
      return false;
    }

    /// <summary>
    /// Parameters syntactically match with those in IVsTextStreamEvents::OnChangeStreamText
    /// </summary>
    private void OnChangeStreamText_Log(int iPos, int iNewLen, int iOldLen)
    {
      var FReplace = new Func<string, string>(s => s.Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t"));
      string ctxVs = "FAIL", txtVsNew = "FAIL";

      Logger.Catch (() =>
      {
        // Context spans iNewLen plus 16 characters from iPos, clamped to the buffer size, and its
        // head is the new text; any failure leaves "FAIL" in the message.
        var ctxAll = myVsTextStream.GetStream (new TextRange (iPos, Math.Min (iPos + iNewLen + 16, myVsTextStream.GetSize())));
        ctxVs = FReplace (ctxAll);
        txtVsNew = FReplace (ctxAll.Substring (0, iNewLen));
      });

      // The old text is shown as "??" because it is no longer in the buffer.
      Logger.LogMessage("[VsDOH] VsChange({0}): @{1} newlen {2}, ??->“{3}”, new vs ctx “{4}…”.", GetMonikerShort(), TextRange.FromLength(iPos, iOldLen), iNewLen, txtVsNew, ctxVs);
    }

    [Guard(Rgc.Guarded)]
    private void OnLoadCompletedInternal (int fReload)
    {
      using (myLocks.UsingReadLock())
      {
        // A reload only marks the project file reconciled. Otherwise a pending handler on the
        // document is replaced by this one, or, if there is none, the document is overwritten
        // whenever its text differs from the buffer.
        if (fReload == 1)
          OnLoadCompletedInternal_Reloaded();
        else
        {
          if (myVsDocument.PendingVsDocumentOperationsHandler != null)
          {
            myVsDocument.SetDocumentOperationsHandler (this, false);
            myVsDocument.PendingVsDocumentOperationsHandler = null;
          }
          else
          {
            // Check if there were operations during document loading (code cleanup etc).
            Encoding encoding;
            var currentText = GetText (out encoding);
            if (currentText != myVsDocument.GetText())
            {
              myVsDocument.HandleExternalChange (new DocumentChange (myVsDocument, 0, myVsDocument.GetTextLength(), currentText, myVsDocument.LastModificationStamp, TextModificationSide.NotSpecified), TimeStamp.NextValue, false);
            }
          }
        }
      }
    }

    [Guard(Rgc.Guarded)]
    private void OnLoadCompletedInternal_Reloaded ()
    {
      // It's a forced reload, after which the file content may have changed. Mark it reconciled so that we don't ask to reload it again later.

      if (myDocumentToProjectFileMappingStorage == null)
        return;

      var pf = myDocumentToProjectFileMappingStorage.TryGetProjectFile (myVsDocument);
      if (pf == null)
        return;

      pf.MarkReconciledWithExternalVersion();
    }

    private void ReplaceText_Log(TextRange oldrange, [NotNull] string newText)
    {
      string oldcoords = "FAIL", ctxOur = "FAIL", ctxVs = "FAIL";

      var FReplace = new Func<string, string>(s => s.Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t"));

      // Each value is gathered under Logger.Catch, so a failed lookup leaves "FAIL" instead of
      // breaking the edit.
      Logger.Catch (() => oldcoords = myVsDocument.GetCoordsByOffset (oldrange.StartOffset).ToString());
      // Context is the old range plus 16 characters, clamped to each side's length, shown from
      // both our document and the buffer.
      Logger.Catch (() => ctxOur = FReplace(myVsDocument.GetText (new TextRange (oldrange.StartOffset, Math.Min (oldrange.EndOffset + 16, myVsDocument.GetTextLength())))));
      Logger.Catch (() =>
      {
        ctxVs = FReplace (myVsTextStream.GetStream (new TextRange (oldrange.StartOffset, Math.Min (oldrange.EndOffset + 16, myVsTextStream.GetSize()))));
      });
      Logger.LogMessage("[VsDOH] Replace({0}): @{1} {7} newlen {2}, “{3}”->“{4}”, ctx our “{5}…”, ctx vs “{6}…”.", GetMonikerShort(), oldrange, newText.Length, myVsDocument.GetText (oldrange), newText, ctxOur, ctxVs, oldcoords);
    }

    private void ReplaceVsStream(TextRange range, [NotNull] string newText)
    {
      if (newText == null)
        throw new ArgumentNullException ("newText");

      // A failing buffer replace is only logged and not rethrown, so ReplaceText still fires
      // AfterReplaceStream and returns normally.
      try
      {
        myVsTextStream.ReplaceStreamEx(REPLACE_TEXT_FLAGS.rtfDefault, range.StartOffset, range.Length, newText, newText.Length);
      }
      catch (Exception ex)
      {
        ReplaceVsStream_OnError (range, newText, ex);
      }
    }

    private void ReplaceVsStream_OnError (TextRange range, string newText, Exception exIn)
    {
      var ex = new LoggerException("Failed to modify document.", exIn);
      Logger.LogExceptionEx(ex, "", false);
    }

    public void Dispose()
    {
      // Unsubscribes all events, releases the file-change cookie, withdraws the document and
      // resets the stream to Null.
      Disposables.Terminate();
    }

    /// <summary>
    /// Do not call too frequently.
    /// </summary>
    bool IDocumentOperationsHandlerWhidbey.ContainsReadOnlyRegions()
    {
      bool ret = false;
      // Counts read-only markers over the entire buffer, invisible ones included; it returns false
      // when the stream is null or the query throws.
      Logger.Catch (() => ret = myVsTextStream.IsNotNull && myVsTextStream.EnumMarkers_Count (0, 0, MARKERTYPE.MARKER_READONLY, ENUMMARKERFLAGS.EM_INCLUDEINVISIBLE | ENUMMARKERFLAGS.EM_ENTIREBUFFER) > 0);
      return ret;
    }

    void IDocumentOperationsHandlerWhidbey.Dump (TextWriter to)
    {
      // Writes each MARKER_OTHER_ERROR marker as (start, end), type and tip text; each interop
      // call is asserted to succeed.
      foreach (var marker in myVsTextStream.EnumMarkers_Enumerable (0, myVsTextStream.GetSize(), MARKERTYPE.MARKER_OTHER_ERROR, ENUMMARKERFLAGS.EM_DEFAULT | ENUMMARKERFLAGS.EM_ENTIREBUFFER))
      {
        int type;
        marker.GetType (out type).AssertSucceeded();

        int start, length;
        marker.GetCurrentSpan (out start, out length).AssertSucceeded();

        // One-element array used as the output slot for the tip text.
        string[] @string = {null};
        marker.GetTipText (@string).AssertSucceeded();

        to.WriteLine ("Marker: range ({0}, {1}), type {2}, tip {3}", start, start + length, type, @string[0]);
      }
    }

    /// <summary>
    /// Executes all pending DocumentChange s coming from Vs.
    /// </summary>
    public void ExecutePendingChanges()
    {
      using (myLocks.UsingReadLock())
      {
        // Replays queued changes in order under a read lock. When one fails the length check, the
        // document has already been rebuilt from the whole buffer, so the rest of the queue is
        // discarded.
        if (myPendingStreamChanges.Any())
        {
          while (myPendingStreamChanges.Any())
          {
            var change = myPendingStreamChanges.Dequeue();
            bool hasDesynchronized = !OnChangeStreamTextCore (change.A, change.B);
            if (hasDesynchronized)
              myPendingStreamChanges.Clear();
          }
        }

        // Fires even when there was nothing to replay.
        if (PendingChangesExecuted != null)
          PendingChangesExecuted();
      }
    }

    public event Action PendingChangesExecuted;

    /// <summary>
    /// Use this method to notify the handler that the change received is caused by our own activity.
    /// </summary>
    [NotNull]
    public IDisposable ExpectChangeCallbackForOurActivity (TextRange? oldrange, TextRange? newrange)
    {
      // Adds the expectation now and removes it when the returned object is disposed, so it covers
      // only the code inside the using block.
      var expectation = new ExpectedChange (oldrange, newrange);
      return Disposable.CreateBracket_FinalizableFreeThreaded("ExpectChangeCallbackForOurActivity", () => myExpectedVsCallbacksForOurActivity.Add(expectation), () => myExpectedVsCallbacksForOurActivity.Remove(expectation));
    }

    public string GetText (out Encoding encoding)
    {
      // The encoding is always reported as null; the text is the whole buffer.
      encoding = null;
      return DoGetText (0, -1);
    }

    public int GetTextLength()
    {
      return myVsTextStream.GetSize();
    }

    void IDocumentOperationsHandlerWhidbey.ReplaceText (TextRange range, string newText)
    {
      // Trick to make vs to move attributes with the document.
      var oldrange = range;
      // When newText ends in '\r' and the buffer character just past the range is '\n', both
      // ranges grow by one and '\n' is appended, so the edit replaces the whole line break.
      // Example: range 10..12, text "ab\r", buffer[12] is '\n', giving old 10..13, new 10..14 and
      // text "ab\r\n".
      var newrange = TextRange.FromLength (oldrange.StartOffset, newText.Length);
      if (newText.EndsWith ("\r"))
      {
        var end = range.EndOffset;
        if (GetTextLength() > end)
        {
          Encoding encoding;
          if (GetText (out encoding)[end] == '\n')
          {
            oldrange = new TextRange (oldrange.StartOffset, oldrange.EndOffset + 1);
            newrange = new TextRange (newrange.StartOffset, newrange.EndOffset + 1);
            newText += '\n';
          }
        }
      }

      if (DocumentManager.OptionTrace)
        ReplaceText_Log (oldrange, newText);

      // With unapplied VS changes, the queue is dropped and the buffer is overwritten with our
      // document's text spliced with newText. Afterwards the buffer length equals the document
      // length plus the delta, so OnChangeStreamTextCore passes its check and applies the edit to
      // the document from the buffer.
      if (ContainsPendingChanges)
      {
        // Drop unproceed changes - our change will overide all pending changes.
        myPendingStreamChanges.Clear();

        int lengthVs = myVsTextStream.GetSize();

        // '\n' tricks may have introduced discrepancies, full mode is more safe.
        var newtextFull = myVsDocument.GetText (new TextRange (0, oldrange.StartOffset)) + newText + myVsDocument.GetText (new TextRange (oldrange.EndOffset, myVsDocument.GetTextLength()));

        // Marks the rewrite so its own stream callback is ignored.
        mySynchronizationChange = true;
        try
        {
          ReplaceVsStream(new TextRange(0, lengthVs), newtextFull);
        }
        finally
        {
          mySynchronizationChange = false;
        }

        OnChangeStreamTextCore (oldrange, newrange);
        return;
      }

      // Normal path: BeforeReplaceStream and AfterReplaceStream get the old range and the new
      // length. The expectation makes the VS callback apply at once instead of being queued.
      myVsCommandProcessor.NotifyBeforeTextBufferChange();
      myVsDocument.BeforeReplaceStream.Fire (JetTuple.Of(oldrange, newText.Length));
      try
      {
        using (ExpectChangeCallbackForOurActivity(oldrange, newrange))
          ReplaceVsStream (oldrange, newText);
      }
      finally
      {
        myVsDocument.AfterReplaceStream.Fire (JetTuple.Of(oldrange, newText.Length));
      }
    }

    public void SetDocument (VsDocumentWhidbey value)
    {
      myVsDocument = value;

      // Re-advertises the new document on the buffer only while one is attached.
      if (myVsTextStream.IsNotNull)
        myJetDocumentAdvertisedToVsTextStream.Clear ().Put (myVsTextStream.JetDocument.PushValue<IDocument> (myVsDocument));
    }

    public void SynchronizeDocument()
    {
      // Note that at this point IVsTextStream does not necessarily contain the same state as our document buffer.
      // This is OK because we're only trying to synchronize the document with the true state of the IVsTextStream.

      // Fill the document;
      Logger.LogMessage(LoggingLevel.VERBOSE, "Buffer length mismatch, resynchronizing document");

      Encoding encoding;
      // Reads the whole buffer, drops queued changes, and marks the project file reconciled. The
      // document is replaced in one change only when its text differs.
      var newText = GetText (out encoding);

      myPendingStreamChanges.Clear();

      // ReSharper disable PossibleMultipleEnumeration
      var pf = myDocumentToProjectFileMappingStorage == null ? null : myDocumentToProjectFileMappingStorage.TryGetProjectFile (myVsDocument);
      if (pf != null)
        pf.MarkReconciledWithExternalVersion();

      if (myVsDocument.GetText() != newText)
      {
        myVsDocument.ExpectCallbacksFromUnderlyingStore (() => myVsDocument.HandleExternalChange (new DocumentChange (myVsDocument, 0, myVsDocument.GetTextLength(), newText, myVsDocument.LastModificationStamp, TextModificationSide.NotSpecified), TimeStamp.NextValue, false));
      }
      // ReSharper restore PossibleMultipleEnumeration
    }

    public bool ContainsPendingChanges
    {
      get { return myPendingStreamChanges.Count > 0; }
    }

    bool IDocumentOperationsHandlerWhidbey.IsLoadCompleted
    {
      get
      {
        return myIsLoadCompleted;
      }
    }

    public string Moniker
    {
      get
      {
        // Detached: returns the cached name. Attached: asks the buffer, caches any name found, and
        // falls back to the cache and then "<NULL>".
        if (myVsTextStream.IsNull)
          return myMruMonikerString;

        string newMoniker = MapVsCookieToProjectFile.TryGetFileNameFromTextBuffer(myVsTextStream);
        if (newMoniker != null)
          myMruMonikerString = newMoniker;
        return newMoniker ?? myMruMonikerString ?? "<NULL>";
      }
    }
    #region IVsTextBufferDataEvents Members
    void IVsTextBufferDataEvents.OnFileChanged (uint grfChange, uint dwFileAttrs)
    {
      // Occurs on file modification by external application.
      if (Disposables.IsTerminated)
        return;

      try
      {
        myVsTextStream.AssertNotNull();
        myLocks.ExecuteOrQueueReadLock (
          Disposables,
          "DocumentOperationHandlers.OnFileChanged",
          () =>
            {
              var pf = myDocumentToProjectFileMappingStorage == null ? null : myDocumentToProjectFileMappingStorage.TryGetProjectFile (myVsDocument);
              if (pf != null)
                myFileSystemTracker.CommitChanges (new[] {pf.Location});
            });
      }
      catch (Exception exc)
      {
        Logger.LogException (exc);
      }
    }

    int IVsTextBufferDataEvents.OnLoadCompleted (int fReload)
    {
      try
      {
        myIsLoadCompleted = true;
        Logger.LogMessage("VSDocumentOperationsHandler::OnLoadCompleted, id {0}", GetHashCode());

        if (myVsTextStream.IsNotNull)
        {
          // Runs inline when any callback is expected, and otherwise runs or is queued through the
          // shell locks; S_OK is returned even when something throws.
          if (IsExpectingChangeCallbackForOurActivity (null, null))
            OnLoadCompletedInternal (fReload);
          else
            myLocks.ExecuteOrQueue ("DocumentOperationHandlers.OnLoadCompleted", () => OnLoadCompletedInternal (fReload));
        }

        return VSConstants.S_OK;
      }
      catch (Exception ex)
      {
        Logger.LogException (ex);
        return VSConstants.S_OK;
      }
    }
    #endregion

    void IVsTextLinesEvents.OnChangeLineAttributes (int iFirstLine, int iLastLine)
    {
      // This event does not concern us.
    }

    void IVsTextLinesEvents.OnChangeLineText (TextLineChange[] pTextLineChange, int fLast)
    {
      // We're not being told at which point the insertion took place, so we simply
      // assume it happened at the start of the document and resynchronize.

      try
      {
        if (!myIsLoadCompleted)
          return;

        if (pTextLineChange.Length != 1 || fLast != 1)
          return;

        var ch = pTextLineChange[0];
        if (ch.iStartLine != 0 || ch.iStartIndex != 0)
          return;

        Int32<DocLine> linesCount = myVsTextStream.GetLineCount();
        if (ch.iNewEndLine < (int)linesCount - 1)
          return;

        myLocks.ExecuteOrQueueReadLock ("OnChangeLineText", () =>
          {
            // The buffer may have been detached by the time the queued work runs.
            if (myVsTextStream.IsNull)
              return;
            SynchronizeDocument();
          });
      }
      catch (Exception exc)
      {
        Logger.LogException (exc);
      }
    }
    #region IVsTextStreamEvents Members
    void IVsTextStreamEvents.OnChangeStreamAttributes(int iPos, int iLength)
    {
      // This event does not concern us.
    }

    void IVsTextStreamEvents.OnChangeStreamText(int iPos, int iOldLen, int iNewLen, int fLast)
    {
      try
      {
        myVsTextStream.AssertNotNull();
        #region Log
        if (DocumentManager.OptionTrace)
          OnChangeStreamText_Log(iPos, iNewLen, iOldLen);
        #endregion

        // Callbacks from ReplaceText's full rewrite are dropped, because the document is updated
        // right after that rewrite.
        if (mySynchronizationChange)
        {
          // This was a synchronization change.
          if (DocumentManager.OptionTrace)
            Logger.LogMessage("[VsDOH] VsChange({0}): This was a synchronization change.", GetMonikerShort());

          return;
        }

        if (iPos < 0 || iOldLen < 0 || iNewLen < 0)
        {
          // Neither of them should be negative
          var ex = new InvalidOperationException ("Change attributes shouldn't have gotten negative.");
          // Thrown into the catch below, so it is only logged.
          throw ex;
        }

        var oldrange = TextRange.FromLength (iPos, iOldLen);
        var newrange = TextRange.FromLength (iPos, iNewLen);

        // Expected changes are applied at once; others are queued. Only the first enqueue
        // schedules ExecutePendingChanges, because that run drains everything queued before it
        // executes.
        if (IsExpectingChangeCallbackForOurActivity (oldrange, newrange))
        {
          using (myLocks.UsingReadLock ())
            OnChangeStreamTextCore (oldrange, newrange);
        }
        else
        {
          myPendingStreamChanges.Enqueue(JetTuple.Of(oldrange, newrange));
          if (myPendingStreamChanges.Count == 1)
            // We rely on setting this flag in exclusive lock.
            myLocks.ExecuteOrQueueReadLock ("OnChangeStreamText", ExecutePendingChanges);
        }
      }
      catch (Exception exc)
      {
        Logger.LogException (exc);
      }
    }
    #endregion
  }
}
