/*
 * Keeps a document's highlighters in a range container that follows document edits, plus a
 * key-to-highlighters map for lookup by key. Subclasses build the concrete highlighter through the
 * two abstract CreateHighlighter overloads; AddHighlighter creates, registers and announces it,
 * and RemoveHighlighter undoes that registration. The container is built lazily on the first add,
 * remove or before-change notification, and the document's before and after change events feed it
 * so ranges stay in step, with the after-change path also raising Updated. Each add, remove or
 * modification raises Changed at once, or is collected into the innermost open batch and raised
 * when its cookie is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.impl;
using JetBrains.DocumentModel.Transactions;
using JetBrains.Threading;
using JetBrains.TextControl.Data;
using JetBrains.Util;

namespace JetBrains.TextControl.Markup.Impl
{
  public abstract class DocumentMarkupBase : IDocumentMarkupImpl
  {
    protected readonly IDocument myDocument;
    /// <summary>
    /// Null until InitializeContainer runs; the readers treat null as an empty markup.
    /// </summary>
    private IRangeableContainer<IHighlighter> myHighlighters;
    private readonly IShellLocks myLocks;

    protected DocumentMarkupBase([NotNull] IDocument document, [NotNull] IShellLocks locks)
    {
      myDocument = document;
      myLocks = locks;
      // Both handlers are detached again in Dispose.
      myDocument.BeforeDocumentChanged += OnBeforeDocumentChanged;
      myDocument.DocumentChanged += OnDocumentChange;
    }

    #region IDocumentMarkupImpl Members

    public IDocument Document { get { return myDocument; } }

    /// <summary>
    /// Safe to call repeatedly; only the first call creates the container. The removal hook keeps
    /// the key map in step when an edit makes the container drop a highlighter, so keyed lookups
    /// never return highlighters the container no longer holds.
    /// </summary>
    private void InitializeContainer()
    {
      if (myHighlighters != null)
        return;
      myHighlighters = new RangeableContainer<IHighlighter, DefaultRangeableSet<IHighlighter>>(myDocument, myLocks, DefaultRangeableSet<IHighlighter>.Factory);
      myHighlighters.RemovedOnDocumentChange += highlighter =>
                                                  {
                                                    if (highlighter.Key != null)
                                                      myHighlightersMap.Remove(highlighter.Key, highlighter);
                                                  };
    }

    [Conditional("JET_MODE_ASSERT")]
    private void AssertCanModify()
    {
      myLocks.Dispatcher.AssertAccess();
    }

    [Conditional("JET_MODE_ASSERT")]
    private void AssertCanAccess()
    {
      string message;
      bool isOk = CanAccess(out message);
      if (!isOk)
      {
        Logger.LogError(message);
      }
    }

    /// <summary>
    /// Reading is refused in two cases. If the document carries a range-marker stamp that differs
    /// from its modification stamp (for example stamp 5 against document 6), markers have not
    /// caught up with the last edit. If a transaction is open and not committing, ranges may still
    /// move. A missing stamp skips the first check.
    /// </summary>
    private bool CanAccess(out string message)
    {
      myLocks.Dispatcher.AssertAccess();

      object timeStamp = myDocument.GetData(RangeMarkersManager.RangeMarkerTimeStampKey);
      if (timeStamp != null && ((int) timeStamp) != myDocument.LastModificationStamp)
      {
        message = string.Format("Range markers are not updated. RangeMarkerStamp={0}, DocumentTimestamp={1}", (int) timeStamp, myDocument.LastModificationStamp);
        return false;
      }

      // The document must be a ManagedDocumentBase here; the cast throws for any other IDocument.
      DocumentTransaction transaction = ((ManagedDocumentBase) myDocument).DocumentTransactionManager.CurrentTransaction;
      if (transaction != null && !transaction.IsCommitting)
      {
        message = string.Format("Access to markup under document transaction. CommandName:{0}, IsRollBack:{1}, HasParent:{2}", transaction.CommandName, transaction.IsRollingBack, transaction.ParentTransaction != null);
        return false;
      }

      message = null;
      return true;
    }

    private bool CanAccess()
    {
      string message;
      return CanAccess(out message);
    }

    private void OnBeforeDocumentChanged(object sender, EventArgs<DocumentChange> args)
    {
      // Builds the container if needed so the change can be handed to it even when no highlighter
      // has been added yet.
      InitializeContainer();
      myHighlighters.BeforeDocumentChange(args.Value);
    }

    private void OnDocumentChange(object sender, EventArgs<DocumentChange> args)
    {
      // The container adjusts ranges and drops highlighters first; only Updated is raised here,
      // not Changed.
      myHighlighters.OnDocumentChange(args.Value);
      myUpdated();
    }

    public IHighlighter AddHighlighter(Key key, TextRange range, AreaType areaType, int layer, HighlighterAttributes attributes, ErrorStripeAttributes errorStripeAttributes, IHighlighterTooltipProvider tooltip)
    {
      // Both overloads follow the same path and differ only in whether attributes come as an
      // object or as an id.
      IHighlighter highlighter = CreateHighlighter(range, key, layer, attributes, errorStripeAttributes, areaType, tooltip);

      RegisterNewHighlighter(highlighter);
      return highlighter;
    }

    public IHighlighter AddHighlighter(Key key, TextRange range, AreaType areaType, int layer, string attributeId, ErrorStripeAttributes errorStripeAttributes, [CanBeNull] IHighlighterTooltipProvider tooltip)
    {
      IHighlighter highlighter = CreateHighlighter(range, layer, key, areaType, attributeId, errorStripeAttributes, tooltip);
      RegisterNewHighlighter(highlighter);
      return highlighter;
    }

    [NotNull]
    protected abstract IHighlighter CreateHighlighter([NotNull] TextRange range, [CanBeNull] Key key, int layer, [NotNull] HighlighterAttributes attributes, [NotNull] ErrorStripeAttributes errorStripeAttributes, AreaType areaType, [CanBeNull] IHighlighterTooltipProvider tooltip);

    [NotNull]
    protected abstract IHighlighter CreateHighlighter([NotNull] TextRange range, int layer, [CanBeNull] Key key, AreaType areaType, [NotNull] string attributeId, [NotNull] ErrorStripeAttributes errorStripeAttributes, [CanBeNull] IHighlighterTooltipProvider tooltip);

    private readonly OneToSetMap<Key, IHighlighter> myHighlightersMap = new OneToSetMap<Key, IHighlighter>();

    /// <summary>
    /// Order matters: the highlighter is in the container and key map before Changed fires, so
    /// listeners can already find it.
    /// </summary>
    private void RegisterNewHighlighter(IHighlighter highlighter)
    {
      InitializeContainer();
      myHighlighters.Add(highlighter);
      if (highlighter.Key != null)
      {
        myHighlightersMap.Add(highlighter.Key, highlighter);
      }

      FireAtomicChange(highlighter, null, null);
    }

    public virtual bool RemoveHighlighter(IHighlighter highlighter)
    {
      // Null or unknown highlighters return false and raise no event.
      if (highlighter == null) return false;

      InitializeContainer();

      // ReSharper disable once PossibleUnintendedReferenceComparison
      if (!myHighlighters.Contains(highlighter)) return false;
      myHighlighters.Remove(highlighter);
      if (highlighter.Key != null)
      {
        myHighlightersMap.Remove(highlighter.Key, highlighter);
      }

      FireAtomicChange(null, highlighter, null);
      return true;
    }

    #region FireAtomicChange

    // We store changes in DocumentMarkupModifiedEventArgs and 
    // fire them after Document Transaction to avoid unobvious results (exceptions) in event listeners
    private readonly Stack<DocumentMarkupModifiedEventArgs> myBatchChanges = new Stack<DocumentMarkupModifiedEventArgs>();

    /// <summary>
    /// Pushes an empty batch that collects changes until the returned object is disposed, which
    /// pops it and raises Changed once, even with empty lists. Cookies nest and must be disposed
    /// innermost first; an inner batch is raised on its own and is not merged into the outer one.
    /// Batched args keep the default IsInSync.
    /// </summary>
    public IDisposable BatchChangeCookie()
    {
      myBatchChanges.Push(new DocumentMarkupModifiedEventArgs(new List<IHighlighter>(), new List<IHighlighter>(), new List<IHighlighter>()));
      return Disposable.CreateAction(() =>
        {
          myChanged(myBatchChanges.Pop());
        });
    }

    /// <summary>
    /// Outside a batch, adding h yields Added=[h], empty Removed and Modified, and IsInSync from
    /// the virtual method. Inside one, h is appended to the top batch's Added list.
    /// </summary>
    private void FireAtomicChange([CanBeNull] IHighlighter added, [CanBeNull] IHighlighter removed, [CanBeNull] IHighlighter modified)
    {
      if (myBatchChanges.IsEmpty())
      {
        myChanged(new DocumentMarkupModifiedEventArgs(
                    added == null ? EmptyArray<IHighlighter>.Instance : new[] {added},
                    removed == null ? EmptyArray<IHighlighter>.Instance : new[] {removed},
                    modified == null ? EmptyArray<IHighlighter>.Instance : new[] {modified}) {IsInSync = IsInSync()});
      }
      else
      {
        DocumentMarkupModifiedEventArgs batch = myBatchChanges.Peek();
        if (added != null)
          batch.Added.Add(added);
        if (removed != null)
          batch.Removed.Add(removed);
        if (modified != null)
          batch.Modified.Add(modified);
      }
    }

    #endregion

    /// <summary>
    /// Subclasses override this to report whether the markup matches the document; the base always
    /// answers true.
    /// </summary>
    protected virtual bool IsInSync()
    {
      return true;
    }

    /// <summary>
    /// Returns the live container, so it reflects later changes.
    /// </summary>
    public IEnumerable<IHighlighter> GetHighlightersEnumerable()
    {
      if (!CanAccess() || myHighlighters == null)
      {
        return EmptyList<IHighlighter>.InstanceList;
      }
      return myHighlighters;
    }

    /// <summary>
    /// Answers from the key map rather than scanning the container.
    /// </summary>
    public IEnumerable<IHighlighter> GetHighlightersEnumerable(Key key)
    {
      if (!CanAccess() || myHighlighters == null)
      {
        return EmptyList<IHighlighter>.InstanceList;
      }

      return myHighlightersMap[key];
    }

    public virtual IEnumerable<IHighlighter> GetHighlightersOver(TextRange textRange)
    {
      if (!CanAccess() || myHighlighters == null)
      {
        return EmptyList<IHighlighter>.InstanceList;
      }
      // The container finds highlighters whose ranges fall over the given range.
      return myHighlighters.GetAllOverRange(textRange);
    }

    /// <summary>
    /// Starting with empty delegates lets the class invoke them without null checks.
    /// </summary>
    private Action<DocumentMarkupModifiedEventArgs> myChanged = delegate { };
    private Action myUpdated = delegate { };
    public event Action<DocumentMarkupModifiedEventArgs> Changed
    {
      add { myChanged += value; }
      remove { myChanged -= value; }
    }

    public event Action Updated
    {
      add { myUpdated += value; }
      remove { myUpdated -= value; }
    }

    /// <summary>
    /// Lets a highlighter report a change to itself; it is batched like adds and removes.
    /// </summary>
    void IDocumentMarkupImpl.FireHighlighterModified(IHighlighter highlighter)
    {
      FireAtomicChange(null, null, highlighter);
    }

    /// <summary>
    /// Only detaches from the document; registered highlighters are neither removed nor announced.
    /// </summary>
    public virtual void Dispose()
    {
      myDocument.BeforeDocumentChanged -= OnBeforeDocumentChanged;
      myDocument.DocumentChanged -= OnDocumentChange;
    }

    #endregion
  }
}
