/*
 * Presents a WinForms RichTextBox as a text control. The constructor copies the document text into
 * the box, then builds coordinate conversion, window, scrolling, selection and caret helpers that
 * read their state from the box. Caret, selection and scrolling subscribe to box events and call
 * SyncToViewUnguarded, which queues SyncToViewGuarded on the threading invoker. SyncToViewGuarded
 * takes a read lock, pulls each helper's state from the box and raises one combined change.
 * Disposing terminates the lifetime, which raises BeforeDispose and then marks the control
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Impl;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;

namespace JetBrains.TextControl.EditBoxTextControl
{
  public class EditBoxTextControl : IWinFormTextControl
  {
    private readonly EditBoxTextControlCaret myCaret;
    [NotNull] private readonly TextControlCoords myCoords;
    [NotNull] private readonly IDocument myDocument;
    [CanBeNull] private readonly ChangeManager myChangeManager;

    /// <summary>
    /// The parent is the eternal lifetime, so this definition ends only when it is terminated,
    /// which IDisposable.Dispose does.
    /// </summary>
    internal readonly LifetimeDefinition myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance, null, null, null);
    private readonly IUserDataHolder myDataHolder = new UserDataHolder();
    private bool myIsDisposed;
    private readonly EditBoxTextControlScrolling myScrolling;
    private readonly EditBoxTextControlSelection mySelection;
    private readonly ITextControlWindow myWindow;
    private readonly IThreading myInvocator;

    [NotNull] private readonly RichTextBox myEditBox = new RichTextBox();
    [NotNull] public RichTextBox EditBox { get { return myEditBox; } }

    public readonly IProperty<ErrorStripeIndicatorState> ErrorStripeIndicatorState = new Property<ErrorStripeIndicatorState>("VsTextControlDevTen.ErrorStripeIndicatorState");

    public event EventHandler<EventArgs<ITextControl>> BeforeDispose;

    /// <summary>
    /// Synchronize all changes in model back to view.
    /// </summary>
    /// <note>Currently no change queue is provided for visual text control.</note>
    /// <additional>
    /// Function checks current lock, so it MUST be called in
    /// any way the structures have been changed (including model events).
    /// </additional>
    public void SyncToViewGuarded()
    {
      if (IsDisposed) return;
      // While the change manager is inside a change, syncing is skipped. Execute syncs again when
      // it receives a change map holding a document change for this control's document.
      if (myChangeManager != null && myChangeManager.IsInChange) return; // burst changes
      using (PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().UsingReadLock())
      {
        // The initializer calls all three helpers, and each returns null when its state is
        // unchanged. FireIfNotEmpty then raises a single change only if at least one of them
        // reported something.
        new TextControlChange(this)
          { CaretChange = myCaret.SyncToViewGuarded(), SelectionChange = mySelection.SyncToViewGuarded(), VisibleAreaChange = myScrolling.SyncToViewGuarded() }.FireIfNotEmpty();
      }
    }

    public void SyncToViewUnguarded()
    {
      // Box event handlers come through here, so the guarded sync runs on the invoker's thread,
      // either at once or queued, rather than directly inside the event.
      myInvocator.ExecuteOrQueue("EditBoxTextControl.SyncToViewGuarded", SyncToViewGuarded);
    }

    internal EditBoxTextControl([NotNull] IDocument document, [NotNull] WindowFrame frame, [CanBeNull] ChangeManager changeman, [CanBeNull] DocumentChangeManager docchangeman, [NotNull] IShellLocks locks,
      [CanBeNull] DefaultTextControlSchemeManager schememan, WindowsMessageHookManager windowsMessageHookManager)
    {
      if (document == null) throw new ArgumentNullException("document");
      if (frame == null) throw new ArgumentNullException("frame");
      if (locks == null) throw new ArgumentNullException("locks");
      myDocument    = document;
      myChangeManager = changeman;
      myInvocator   = locks;
      // The Scheme field initializer has already set the simple default before this body runs, so
      // it is replaced only when a scheme manager is given.
      if (schememan != null)
      {
        Scheme.Value = schememan.GetScheme();
      }

      // Lifetime actions and change registration come first and the box text is filled before the
      // helpers exist. The helpers must all be created before the final SyncToViewGuarded call,
      // which dereferences caret, selection and scrolling.
      Init_Disposes();
      Init_ChangeManager(changeman, docchangeman);
      Init_BindToDocument();

      myCoords   = new TextControlCoords(new EditBoxTextControlCoordinateConversion(this));
      myWindow   = new EditBoxTextControlWindow(this, frame, locks, windowsMessageHookManager);
      myScrolling = new EditBoxTextControlScrolling(this);
      mySelection = new EditBoxTextControlSelection(this, locks);
      myCaret    = new EditBoxTextControlCaret(this);

      SyncToViewGuarded();
    }

    private void Init_BindToDocument()
    {
      myEditBox.Text = myDocument.GetText();
    }

    private void Init_ChangeManager([CanBeNull] ChangeManager changeman, [CanBeNull] DocumentChangeManager docchangeman)
    {
      if (changeman != null)
      {
        changeman.RegisterChangeProvider(Lifetime, this);
      }

      if (docchangeman != null)
      {
        // The dependency is added through the shared ChangeManager component, not the changeman
        // argument, so it is made even when changeman is null.
        PlatformObsoleteStatics.Instance.GetComponent<ChangeManager>().AddDependency(this, docchangeman);
      }
    }

    private void Init_Disposes()
    {
      // Actions run in reverse order: BeforeDispose is raised while IsDisposed is still false,
      // and then the flag is set.
      Lifetime.AddAction(() => myIsDisposed = true);
      Lifetime.AddAction(() =>
        {
          var handler = BeforeDispose;
          if (handler != null) handler(this, new EventArgs <ITextControl>(this));
        });
    }

    public bool IsPositionInTextView(ITextControlPos position)
    {
      // Every position counts as in view, which matches the scrolling helper setting the viewport
      // range to the whole document.
      return true;
    }

    [CanBeNull]
    public IDocument Document { get { return myDocument; } }

    public bool IsDisposed { get { return myIsDisposed; } }

    void IDisposable.Dispose() { myLifetimeDefinition.Terminate(); }

    void ITextControl.EmulateEnter()
    {
      // Replaces the current selection, or inserts at the caret when nothing is selected. The box
      // then raises SelectionChanged, which schedules a sync.
      EditBox.SelectedText = Environment.NewLine;
    }

    void ITextControl.EmulateTyping(char c)
    {
      EditBox.SelectedText = c.ToString(CultureInfo.InvariantCulture);
    }

    object IChangeProvider.Execute(IChangeMap changeMap)
    {
      // The change is looked up under the global DocumentChangeManager component, whichever
      // manager produced it. Changes for other documents are ignored, and the result is always
      // null.
      var documentChange = changeMap.GetChange<DocumentChange>(PlatformObsoleteStatics.Instance.GetComponent<DocumentChangeManager>()); // imprecise hack
      if (documentChange != null && documentChange.Document == Document)
      {
        SyncToViewGuarded();
      }
      return null;
    }

    void ITextControl.FillVirtualSpaceUntilCaret()
    {
      // textBoxBase knows no virtual whitespace
    }

    T IUserDataHolder.GetData<T>(Key<T> key)
    {
      return myDataHolder.GetData(key);
    }

    IEnumerable<KeyValuePair<object, object>> IUserDataHolder.EnumerateData()
    {
      return myDataHolder.EnumerateData();
    }

    IDisposable ITextControl.GetUpdateCookie(string description)
    {
      // Updates are not batched; the returned cookie does nothing when disposed.
      return Disposable.Empty;
    }

    void IUserDataHolder.PutData<T>(Key<T> key, T val)
    {
      myDataHolder.PutData(key, val);
    }

    ITextControlCaret ITextControl.Caret { get { return myCaret; } }
    Control IWinFormTextControl.ContentControl { get { return myEditBox; } }
    ITextControlCoords ITextControl.Coords { get { return myCoords; } }
    public Lifetime Lifetime { get { return myLifetimeDefinition.Lifetime; } }
    ErrorStripeIndicatorState ITextControl.ErrorStripeIndicatorState { get { return ErrorStripeIndicatorState.Value; } set { ErrorStripeIndicatorState.Value = value; } }

    public readonly IProperty<TextControlScheme> Scheme = new Property<TextControlScheme>("VsTextControlDevTen.Scheme", TextControlScheme.SIMPLE_TEXT_CONTROL);

    TextControlScheme ITextControl.Scheme { get { return Scheme.Value; } set { Scheme.Value = value; } }
    ITextControlScrolling ITextControl.Scrolling { get { return myScrolling; } }
    ITextControlSelection ITextControl.Selection { get { return mySelection; } }
    ITextControlWindow ITextControl.Window { get { return myWindow; } }
  }
}
