using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel.impl;
using JetBrains.Text;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.DocumentModel.Impl
{
  /// <summary>
  /// How a document applies edits, whatever keeps its text. An edit made through the document
  /// (<see cref="InsertText"/>, <see cref="DeleteText"/>, <see cref="ReplaceText"/>) is applied to
  /// the document and then pushed down to the underlying store (an editor buffer, a file) by
  /// <see cref="ApplyInternalDocumentChange"/>; an edit that comes from the store is applied by
  /// <see cref="HandleExternalChange"/> and not pushed back. A store that calls back with the very
  /// edit being pushed down is ignored, unless the callbacks are expected
  /// (<see cref="ExpectCallbacksFromUnderlyingStore"/>): then the store's edits are the real ones.
  /// </summary>
  public abstract class DocumentBase : IDocument
  {
    [NotNull] protected readonly IShellLocks myLocks;
    [CanBeNull] private readonly Func<IDocument, ModificationCookie> myEnsureWritableHandler;
    [NotNull] private readonly DocumentChangeManager myDocumentChangeManager;
    [NotNull] private readonly UserDataHolder myUserData = new UserDataHolder();
    [NotNull] private readonly RangeMarkersManager myRangeMarkers;
    private int myLastModificationStamp = TimeStamp.NextValue;

    private int myExpectedCallbacksDepth;
    private bool myIsPushingInternalChange;

    private EventHandler<EventArgs<DocumentChange>> myBeforeDocumentChanged;
    // The before-change round in progress: its arguments and the subscribers already called.
    private EventArgs<DocumentChange> myPendingBeforeArgs;
    private List<Delegate> myBeforeNotified;

    protected DocumentBase(
      [CanBeNull] Func<IDocument, ModificationCookie> ensureWritableHandler, [NotNull] IShellLocks locks,
      [NotNull] DocumentChangeManager documentChangeManager)
    {
      if (locks == null) throw new ArgumentNullException("locks");
      if (documentChangeManager == null) throw new ArgumentNullException("documentChangeManager");
      myEnsureWritableHandler = ensureWritableHandler;
      myLocks = locks;
      myDocumentChangeManager = documentChangeManager;
      myRangeMarkers = new RangeMarkersManager(this);
    }

    #region Text, kept by the derived class

    public abstract string Moniker { get; }
    public abstract IBuffer Buffer { get; }
    public abstract string GetText();
    public abstract string GetText(TextRange fromRange);
    public abstract int GetTextLength();
    public abstract Int32<DocLine> GetLineCount();
    public abstract Int32<DocColumn> GetLineLength(Int32<DocLine> line);
    public abstract string GetLineText(Int32<DocLine> lineNumber);
    public abstract int GetLineStartOffset(Int32<DocLine> line);
    public abstract int GetLineEndOffsetNoLineBreak(Int32<DocLine> line);
    public abstract DocumentCoords GetCoordsByOffset(int offset);
    public abstract int GetOffsetByCoords(DocumentCoords coords);
    public abstract bool ContainsReadOnlyRegions();
    public abstract IDisposable MakeReadonly(TextRange range);

    /// <summary>Replaces the text; the range has been checked.</summary>
    protected abstract void ReplaceTextInModel(int startOffset, int oldLength, [NotNull] string newText);

    /// <summary>Whether the range may not be edited.</summary>
    protected abstract bool IsReadonly(TextRange range);

    #endregion

    public TextRange DocumentRange
    {
      get { return new TextRange(0, GetTextLength()); }
    }

    /// <summary>Set from outside when the document takes over the stamp of the text it was made from.</summary>
    public int LastModificationStamp
    {
      get { return myLastModificationStamp; }
      set { myLastModificationStamp = value; }
    }

    public ModificationCookie EnsureWritable()
    {
      // A document without a handler (it has no file of its own to check out) is always writable.
      return myEnsureWritableHandler != null ? myEnsureWritableHandler(this) : new ModificationCookie(EnsureWritableResult.SUCCESS);
    }

    public IRangeMarker CreateRangeMarker(TextRange range)
    {
      CheckRange(range.StartOffset, range.Length);
      return myRangeMarkers.CreateRangeMarker(range);
    }

    #region Edits

    public virtual void InsertText(int offset, string text, TextModificationSide modificationSide = TextModificationSide.NotSpecified)
    {
      if (text == null) throw new ArgumentNullException("text");
      ModifyText(new DocumentChange(this, offset, 0, text, myLastModificationStamp, modificationSide));
    }

    public virtual void DeleteText(TextRange fromRange, TextModificationSide modificationSide = TextModificationSide.NotSpecified)
    {
      ModifyText(new DocumentChange(this, fromRange.StartOffset, fromRange.Length, string.Empty, myLastModificationStamp, modificationSide));
    }

    public virtual void ReplaceText(TextRange atRange, string text)
    {
      if (text == null) throw new ArgumentNullException("text");
      ModifyText(new DocumentChange(this, atRange.StartOffset, atRange.Length, text, myLastModificationStamp));
    }

    /// <summary>Checks that the document may be modified now: the caller holds the write lock.</summary>
    public virtual void AssertOnDocumentModification()
    {
      myLocks.AssertWriteAccessAllowed();
    }

    /// <summary>
    /// Pushes an edit made through the document down to the underlying store; the document's own
    /// text already has it. Nothing to do for a document that is its own store.
    /// </summary>
    protected virtual void ApplyInternalDocumentChange([NotNull] DocumentChange documentChange, bool underWriteLock, int timestamp)
    {
    }

    private void ModifyText([NotNull] DocumentChange change)
    {
      AssertOnDocumentModification();
      CheckRange(change.StartOffset, change.OldLength);
      if (IsReadonly(change.OldExtent))
        throw new InvalidOperationException(string.Format("The range {0} of {1} is read-only.", change.OldExtent, Moniker));

      int timestamp = TimeStamp.NextValue;
      ApplyChange(change, timestamp, () =>
      {
        myIsPushingInternalChange = true;
        try
        {
          ApplyInternalDocumentChange(change, true, timestamp);
        }
        finally
        {
          myIsPushingInternalChange = false;
        }
      });
    }

    /// <summary>
    /// Applies an edit that comes from the underlying store, stamped with <paramref name="timestamp"/>.
    /// <paramref name="underWriteLock"/> tells that the caller holds the write lock.
    /// </summary>
    public void HandleExternalChange([NotNull] DocumentChange change, int timestamp, bool underWriteLock)
    {
      if (change == null) throw new ArgumentNullException("change");
      // The store reports the edit being pushed down to it: the document has it already.
      if (myIsPushingInternalChange && myExpectedCallbacksDepth == 0)
        return;
      if (underWriteLock)
        myLocks.AssertWriteAccessAllowed();
      CheckRange(change.StartOffset, change.OldLength);
      ApplyChange(change, timestamp, null);
    }

    /// <summary>Runs the action with the store's callbacks taken as real edits.</summary>
    public void ExpectCallbacksFromUnderlyingStore([NotNull] Action action)
    {
      if (action == null) throw new ArgumentNullException("action");
      myExpectedCallbacksDepth++;
      try
      {
        action();
      }
      finally
      {
        myExpectedCallbacksDepth--;
      }
    }

    private void CheckRange(int startOffset, int length)
    {
      if (startOffset < 0 || length < 0 || startOffset + length > GetTextLength())
        throw new ArgumentOutOfRangeException("range", string.Format("The range {0} is outside the document {1} of length {2}.", TextRange.FromLength(startOffset, length), Moniker, GetTextLength()));
    }

    private void ApplyChange([NotNull] DocumentChange change, int timestamp, [CanBeNull] Action pushDown)
    {
      RaiseBeforeDocumentChanged(change);
      ReplaceTextInModel(change.StartOffset, change.OldLength, change.NewText);
      myLastModificationStamp = timestamp;
      myRangeMarkers.OnDocumentChanged(change);
      if (pushDown != null)
        pushDown();
      var handler = DocumentChanged;
      if (handler != null)
        handler(this, new EventArgs<DocumentChange>(change));
      myDocumentChangeManager.OnDocumentChanged(change);
    }

    #endregion

    #region Events

    public event EventHandler<EventArgs<DocumentChange>> BeforeDocumentChanged
    {
      add { myBeforeDocumentChanged += value; }
      remove { myBeforeDocumentChanged -= value; }
    }

    public event EventHandler<EventArgs<DocumentChange>> DocumentChanged;

    private void RaiseBeforeDocumentChanged([NotNull] DocumentChange change)
    {
      var handlers = myBeforeDocumentChanged;
      if (handlers == null)
        return;
      var outerArgs = myPendingBeforeArgs;
      var outerNotified = myBeforeNotified;
      myPendingBeforeArgs = new EventArgs<DocumentChange>(change);
      myBeforeNotified = new List<Delegate>();
      try
      {
        foreach (EventHandler<EventArgs<DocumentChange>> handler in handlers.GetInvocationList())
        {
          if (myBeforeNotified.Contains(handler))
            continue;
          myBeforeNotified.Add(handler);
          handler(this, myPendingBeforeArgs);
        }
      }
      finally
      {
        myPendingBeforeArgs = outerArgs;
        myBeforeNotified = outerNotified;
      }
    }

    public void DispatchPendingBeforeDocumentChanged(EventHandler<EventArgs<DocumentChange>> handler)
    {
      if (handler == null) throw new ArgumentNullException("handler");
      var handlers = myBeforeDocumentChanged;
      if (myPendingBeforeArgs == null || handlers == null || myBeforeNotified.Contains(handler))
        return;
      if (Array.IndexOf(handlers.GetInvocationList(), handler) < 0)
        return;
      myBeforeNotified.Add(handler);
      handler(this, myPendingBeforeArgs);
    }

    #endregion

    #region IUserDataHolder

    public T GetData<T>(Key<T> key) where T : class
    {
      return myUserData.GetData(key);
    }

    public void PutData<T>(Key<T> key, T val) where T : class
    {
      myUserData.PutData(key, val);
    }

    public IEnumerable<KeyValuePair<object, object>> EnumerateData()
    {
      return myUserData.EnumerateData();
    }

    #endregion

    public override string ToString()
    {
      return Moniker;
    }
  }
}
