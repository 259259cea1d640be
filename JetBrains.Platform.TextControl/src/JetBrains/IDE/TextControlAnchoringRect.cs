using System;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.TextControl;
using JetBrains.UI;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.Threading;
using System.Drawing;

namespace JetBrains.IDE
{
  /// <summary>
  /// <see cref="ITextControl"/>-aware extension of <see cref="AnchoringRect"/>.
  /// By "aware" I mean that it takes care of calculating the visible
  /// on-screen position of the document offset or the range.
  /// In order to get notified when the anchor rect changes, simply sink the
  /// <see cref="AnchoringRect.Rectangle"/>'s change.
  /// </summary>
  public class TextControlAnchoringRect : AnchoringRect
  {
    /// <summary>
    /// Null until SetRangeCore runs, and the Range getter throws while it is unset. When the marker
    /// is valid, its range is used instead of this stored value in the rectangle calculation.
    /// </summary>
    protected TextRange? myRange;
    protected IRangeMarker myRangeMarker;
    protected readonly ITextControl myTextControl;
    private readonly IShellLocks myLocks;

    /// <summary>
    /// Tracks the viewport of the text control window on screen. Every computed rectangle is
    /// clipped to it, and any change to it leads to a recompute.
    /// </summary>
    private readonly IAnchoringRect myViewportAnchor;

    /// <summary>Creates an anchor rect for the offset in the text control.</summary>
    /// <param name="lifetimeOuter"><see cref="Lifetime"/>.</param>
    /// <param name="textcontrol">The Text Control hosting the document.</param>
    /// <param name="offset">The offset of the document in the text control.</param>
    /// <param name="locks">Application locks service.</param>
    public TextControlAnchoringRect([NotNull] Lifetime lifetimeOuter, [NotNull] ITextControl textcontrol,
                                    int offset, IShellLocks locks)
      : this(lifetimeOuter, textcontrol, new TextRange(offset), locks)
    {
    }

    /// <summary>Creates an anchor rect for the given offset range.</summary>
    /// <param name="lifetimeOuter"><see cref="Lifetime"/>.</param>
    /// <param name="textcontrol">The Text Control hosting the document.</param>
    /// <param name="range">The range in the document to build the anchor upon.</param>
    /// <param name="locks">Application locks service.</param>
    public TextControlAnchoringRect([NotNull] Lifetime lifetimeOuter, [NotNull] ITextControl textcontrol, TextRange range,
                                    IShellLocks locks)
      : base(Lifetimes.CreateIntersection(lifetimeOuter, textcontrol.Lifetime))
    {
      if (textcontrol == null)
        throw new ArgumentNullException("textcontrol");
      if (textcontrol.IsDisposed)
        throw new ArgumentException(String.Format("The text control has already been disposed."), "textcontrol");

      myTextControl = textcontrol;
      myLocks = locks;
      // Scrolling moves the range on screen without changing its offsets, so the rectangle has to
      // be recomputed on every viewport change.
      textcontrol.Scrolling.ViewportRect.Change.Advise_NoAcknowledgement(myLifetime, UpdateAnchorGuarded);

      EventHandler<EventArgs<DocumentChange>> fDocumentChanged =
        (param0, param1) =>
        {
          UpdateAnchorGuarded();
        };
      // The handler is attached only while the anchor's lifetime lasts. That lifetime is the
      // intersection of the caller's lifetime and the text control's, and the handler is removed
      // when it ends.
      myLifetime.AddBracket(() => TextControl.Document.DocumentChanged += fDocumentChanged,
                          () => TextControl.Document.DocumentChanged -= fDocumentChanged);

      myViewportAnchor = TextControl.Window.CreateViewportAnchor(myLifetime);
      // Viewport changes go through UpdateAnchor, which hands the recompute to the shell locks
      // instead of running it in place.
      myViewportAnchor.Rectangle.Change.Advise_HasNew(myLifetime, UpdateAnchor);

      // The range and its marker must be set before the first synchronous update, so the initial
      // rectangle reflects them.
      SetRangeCore(range);
      UpdateAnchorGuarded();
    }

    /// <summary>Gets or sets the document range of the anchor.</summary>
    public TextRange Range
    {
      get
      {
        if (!myRange.HasValue)
          throw new InvalidOperationException("The Range has not been initialized yet.");
        return myRange.Value;
      }
      set
      {
        // Setting an equal range does nothing: no new marker is created and no update is queued.
        if (myRange != null && value == myRange.Value)
          return;
        SetRangeCore(value);
        UpdateAnchor();
      }
    }

    public ITextControl TextControl
    {
      get
      {
        return myTextControl;
      }
    }

    /// <summary>
    /// Creates an anchor rect at the beginning of the line
    /// that contains the given offset.
    /// </summary>
    /// <param name="lifetime"><see cref="Lifetime"/>.</param>
    /// <param name="textcontrol">The Text Control.</param>
    /// <param name="offset">Document offset to create the anchor for.</param>
    /// <param name="locks">Application locks service.</param>
    /// <returns>Created anchor rect.</returns>
    [NotNull]
    public static TextControlAnchoringRect CreateBeginningOfLine([NotNull] Lifetime lifetime,
                                                                 [NotNull] ITextControl textcontrol, int offset,
                                                                 [NotNull] IShellLocks locks)
    {
      if (textcontrol == null)
        throw new ArgumentNullException("textcontrol");
      if (locks == null) throw new ArgumentNullException("locks");
      TextControlLineColumn start = textcontrol.Coords.FromDocOffset(offset).ToTextControlLineColumn();
      // Takes column zero of the offset's line. Converting it back gives the document offset where
      // that line starts.
      var newStart = new TextControlLineColumn(start.Line, Int32<TextControlColumn>.O);
      int newOffset = textcontrol.Coords.FromTextControlLineColumn(newStart).ToDocOffset();
      return new TextControlAnchoringRect(lifetime, textcontrol, newOffset, locks);
    }

    /// <summary>
    /// Gets the position of the caret in the text control and
    /// creates an anchor rect for the position.
    /// </summary>
    /// <param name="lifetime"><see cref="Lifetime"/>.</param>
    /// <param name="textcontrol">The Text Control.</param>
    /// <param name="locks">Application locks service.</param>
    /// <returns>Created anchor rect.</returns>
    [NotNull]
    public static TextControlAnchoringRect CreateFromCaretStatic([NotNull] Lifetime lifetime,
                                                                 [NotNull] ITextControl textcontrol,
                                                                 [NotNull] IShellLocks locks)
    {
      if (textcontrol == null)
        throw new ArgumentNullException("textcontrol");
      if (locks == null) throw new ArgumentNullException("locks");
      using (locks.UsingReadLock()) return new TextControlAnchoringRect(lifetime, textcontrol, textcontrol.Caret.Offset(), locks);
    }

    /// <summary>
    /// Calculates the graphic range for the document range and
    /// creates an anchor rect for the range.
    /// </summary>
    /// <param name="lifetime"><see cref="Lifetime"/>.</param>
    /// <param name="textcontrol">The Text Control.</param>
    /// <param name="range">The document range.</param>
    /// <param name="locks">Application locks service.</param>
    /// <returns>Created text control anchoring rect.</returns>
    [NotNull]
    public static TextControlAnchoringRect CreateFromRangeStatic([NotNull] Lifetime lifetime,
                                                                 [NotNull] ITextControl textcontrol, TextRange range,
                                                                 [NotNull] IShellLocks locks)
    {
      if (textcontrol == null)
        throw new ArgumentNullException("textcontrol");
      if (locks == null) throw new ArgumentNullException("locks");
      return new TextControlAnchoringRect(lifetime, textcontrol, range, locks);
    }

    /// <summary>
    /// Calculates the rect of the selected range and
    /// creates an anchor rect for the rect.
    /// </summary>
    /// <param name="lifetime"><see cref="Lifetime"/>.</param>
    /// <param name="textcontrol">The Text Control.</param>
    /// <param name="locks">Application locks service.</param>
    /// <returns>Created anchor rect.</returns>
    [NotNull]
    public static TextControlAnchoringRect CreateFromSelectionStatic([NotNull] Lifetime lifetime,
                                                                     [NotNull] ITextControl textcontrol,
                                                                     [NotNull] IShellLocks locks)
    {
      if (textcontrol == null)
        throw new ArgumentNullException("textcontrol");
      if (locks == null) throw new ArgumentNullException("locks");
      // The selection may hold several ranges; their union is one span that covers all of them.
      using (locks.UsingReadLock())
      return new TextControlAnchoringRect(lifetime, textcontrol, textcontrol.Selection.UnionOfDocRanges(), locks);
    }

    /// <summary>
    /// Replaces the range marker too, so later document edits are tracked from the new range and
    /// not the old one.
    /// </summary>
    private void SetRangeCore(TextRange value)
    {
      myRange = value;
      ITextControl tc = TextControl;
      myRangeMarker = tc != null ? new DocumentRange(tc.Document, myRange.Value).CreateRangeMarker() : null;
    }

    private void UpdateAnchorGuarded()
    {
      // Expected to run in the shell's guarded context; callers outside it go through
      // UpdateAnchor.
      myLocks.LogAssertGuarded();

      ITextControl tc = TextControl;
      if (tc == null)
        return; // The anchor may be delivered to the DockingLayouter before its container view is assigned to the client control.

      if (tc.IsDisposed)
        throw new InvalidOperationException("The text control is disposed, but the text control anchoring rect is not.");

      TextRange range;
      Rect viewport;
      Rect anchorRect;
      using(myLocks.UsingReadLock())
      {
      // Prefer the marker's range, because it follows edits. For example, if the range is 10..15
      // and 3 characters are inserted before offset 10, the marker gives 13..18. If the marker is
      // invalid, the range as last set is used.
      range = myRangeMarker != null && myRangeMarker.IsValid ? myRangeMarker.Range : myRange.GetValueOrDefault();
      viewport = myViewportAnchor.Rectangle.Value;

      // An empty range is a single position, so it maps to the cell at its start offset.
      if (range.IsEmpty)
        anchorRect = tc.Coords.FromDocOffset(range.StartOffset).ToScreen().ToAvalonRect96();
      else
      {
        TextControlLineColumn start = tc.Coords.FromDocOffset(range.StartOffset).ToTextControlLineColumn();
        TextControlLineColumn end = tc.Coords.FromDocOffset(range.EndOffset).ToTextControlLineColumn();
        // When start and end are on one line, the rectangle spans from the start cell to the end
        // cell.
        if (start.Line == end.Line)
        {
          anchorRect =
            System.Drawing.Rectangle.Union(
              tc.Coords.FromTextControlLineColumn(start).ToScreen(), tc.Coords.FromTextControlLineColumn(end).ToScreen()).
              ToAvalonRect96();
        }
        else
        {
          // When the range covers several lines, columns are ignored. The rectangle takes the full
          // viewport width, from the top of the first line to the bottom of the last.
          Rectangle areaForStart =
            tc.Coords.FromTextControlLineColumn(new TextControlLineColumn(start.Line, Int32<TextControlColumn>.O)).ToScreen();

          double top = areaForStart.ToAvalonRect96().Top;

          double bottom =
            tc.Coords.FromTextControlLineColumn(new TextControlLineColumn(end.Line, Int32<TextControlColumn>.O)).ToScreen().
              ToAvalonRect96().Bottom;

          // NOTE: to stay off the viewport's edge (i.e., to compensate for possible clipping) is done by smart clipping below.
          anchorRect = Rects.FromLtrbNonnegative(viewport.Left, top, viewport.Right, bottom);
        }
      }
      // Clipping to the viewport keeps a partly scrolled-off range inside the visible area.
      anchorRect = anchorRect.ClipSmart(viewport);
      }
      // Assigned after the read lock is released, so subscribers to the change run without it
      // held.
      Rectangle.Value = anchorRect;
    }

    private void UpdateAnchor()
    {
      // Once the lifetime has ended, no further update is queued.
      if (!myLifetime.IsTerminated)
      {
        myLocks.ExecuteOrQueue(myLifetime, "TextControlAnchoringRectUpdate", UpdateAnchorGuarded);
      }
    }
  }
}
