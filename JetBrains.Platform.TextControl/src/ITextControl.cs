using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Markup;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.TextControl
{
  /// <summary>
  /// The basic interface of a control that supports text editing over a document.
  /// Has a concept of a caret and a selection.
  /// </summary>
  public interface ITextControl : IDisposable, IUserDataHolder, IChangeProvider
  {
    /// <summary>
    /// Caret pointing to a place in a document.
    /// </summary>
    [NotNull, Guard(Rgc.Invariant)]
    ITextControlCaret Caret { get; }

    /// <summary>
    /// Gets access to text control coordinate translation methods.
    /// </summary>
    ITextControlCoords Coords { get; }

    /// <summary>
    /// Represents the lifetime of the text control.
    /// </summary>
    [NotNull]
    Lifetime Lifetime { get; }

    /// <summary>
    /// Document backing this text control.
    /// </summary>
    [NotNull, Guard(Rgc.Invariant)]
    IDocument Document { get; }

    /// <summary>
    /// Indicates that the error stripe associated with this control
    /// is currently working on an analysis task. This may be related
    /// to the actual document contents or just the view of the document,
    /// e.g. scrolling, moving the caret.
    /// </summary>
    ErrorStripeIndicatorState ErrorStripeIndicatorState { get; set; }

    /// <summary>
    /// True once the control is disposed; members should not be used after that.
    /// </summary>
    bool IsDisposed { get; }

    /// <summary>
    /// Color scheme of the text control.
    /// </summary>
    TextControlScheme Scheme { get; set; }

    /// <summary>
    /// Scrolling functionality of this text control.
    /// </summary>
    [Guard(Rgc.Invariant), NotNull]
    ITextControlScrolling Scrolling { get; }

    /// <summary>
    /// Selection of this text control.
    /// </summary>
    [NotNull, Guard(Rgc.Invariant)]
    ITextControlSelection Selection { get; }

    /// <summary>
    /// Gets the window of this text control.
    /// </summary>
    [NotNull, Guard(Rgc.Invariant)]
    ITextControlWindow Window { get; }

    /// <summary>
    /// Emulates an 'ENTER' key typing event in this control.
    /// </summary>
    void EmulateEnter();

    /// <summary>
    /// Emulates typed character in this control.
    /// </summary>
    /// <param name="c"></param>
    void EmulateTyping(char c);

    /// <summary>
    /// If the caret is in the virtual space beyond EOF or at a tabulation symbol, spaces are typed up until the caret reaches
    /// the next normal (non-tab) document location.
    /// </summary>
    [Guard(Rgc.Writing)]
    void FillVirtualSpaceUntilCaret();

    /// <summary>
    /// Clients should use this method to retrieve an object implementing IDisposable that can be used with C# using()
    /// statement that resumes previous behavior when object is disposed.
    /// </summary>
    /// <param name="description"></param>
    /// <returns></returns>
    [NotNull]
    IDisposable GetUpdateCookie([NotNull] string description);

    /// <summary>
    /// True if the position is within the bounds of the text view.
    /// </summary>
    bool IsPositionInTextView([NotNull] ITextControlPos position);

    /// <summary>
    /// Fires before this <see cref="ITextControl"/> gets disposed.
    /// </summary>
    event EventHandler<EventArgs<ITextControl>> BeforeDispose;
  }

  /// <summary>
  /// Extends basic <see cref="ITextControl"/> functionality with access to the editor canvas and the row model.
  /// </summary>
  public interface ITextControl2 : ITextControl
  {
    /// <summary>
    /// Provides access to editor canvas.
    /// </summary>
    [Guard(Rgc.Invariant), NotNull]
    ITextControlCanvas Canvas { get; }

    /// <summary>
    /// Provides read-only access to this control's row model.
    /// </summary>
    [Guard(Rgc.Invariant), NotNull]
    IRowModel RowModel { get; }
  }

  /// <summary>
  /// Bundles caret, selection and visible-area changes of one control; any part that did not change
  /// is null.
  /// </summary>
  [Obsolete("Phasing out. Sink events on the text control itself, or use things like Shell.Instance.Components.TextControlManager().Legacy (or similar) for monitoring all of the text controls.")]
  public interface ITextControlChange
  {
    /// <summary>
    /// Null when the caret did not move.
    /// </summary>
    [CanBeNull]
    CaretMovedEventArgs CaretChange { get; }

    /// <summary>
    /// Null when the selection did not change.
    /// </summary>
    [CanBeNull]
    ISelectionChange SelectionChange { get; }

    /// <summary>
    /// Never null, even when every change part is null.
    /// </summary>
    [NotNull]
    ITextControl TextControl { get; }

    /// <summary>
    /// Null when the visible area did not change.
    /// </summary>
    [CanBeNull]
    IVisibleAreaChange VisibleAreaChange { get; }
  }

  /// <summary>
  /// Represents the document context to participate in typing chain.
  /// </summary>
  public interface ITextControlHandlerContext
  {
    /// <summary>
    /// Gets the associated text control of the current context.
    /// </summary>
    [NotNull]
    ITextControl TextControl { get; }

    /// <summary>
    /// Calls the next handler for the context.
    /// </summary>
    void CallNext();

    /// <summary>
    /// Checks whether the text control document is writable.
    /// </summary>
    /// <returns></returns>
    EnsureWritableResult EnsureWritable();
  }
}
