/*
 * Keeps the text control's viewport rectangle and visible document range in sync with the Visual
 * Studio WPF text view, and carries out scroll requests on that view. The constructor hooks the
 * view's viewport left, width and height events so they trigger the owner's sync. It also relays
 * ViewportRect changes as TextControlChange notifications from the owner. Both setups run through
 * Logger.Catch, so a failure is logged without stopping construction. The two ScrollTo overloads
 * either scroll to a canvas point, or clamp a document position into range, expand outlining
 * around it, and ask the view scroller to show it with an option chosen by scroll type. Exceptions
 * are logged, not thrown.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.TextControl.BaseImpl;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Graphics;
using JetBrains.TextControl.Impl;
using JetBrains.Util;
using JetBrains.VsIntegration.DevTen.Interop.Extension;
using JetBrains.VsIntegration.DevTen.Interop.Shim;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Outlining;

namespace JetBrains.VsIntegration.DevTen.TextControl
{
  internal class VsTextControlScrollingDevTen : TextControlScrollingBase
  {
    [NotNull]
    public readonly VsTextControlDevTen VsTextControl;
    private readonly IOutliningManagerService myOutliningManagerService;

    public VsTextControlScrollingDevTen([NotNull] VsTextControlDevTen owner, IOutliningManagerService outliningManagerService)
      : base(owner)
    {
      if (owner == null)
        throw new ArgumentNullException("owner");
      this.VsTextControl = owner;
      this.myOutliningManagerService = outliningManagerService;
      // Events are hooked before change relaying is set up; each step is caught separately, so one
      // failing does not block the other.
      Logger.Catch(InitEvents);
      Logger.Catch(InitChangeManager);
    }

    public void SyncToVsGuarded()
    {
            // The viewport rectangle is recomputed from the text view's current geometry and
            // stored in the ViewportRect property.
            this.ViewportRect.SetValue(VsTextControlCoordinateConversionDevTen.GetViewportRectFromTextView(this.VsTextControl.VsTextView), myReadonly);
            ITextViewLineCollection textViewLines = this.VsTextControl.VsTextView.TextViewLines;
            if (textViewLines != null)
                this.ViewportRange.SetValue(TextControlPosRange.FromDocRange(this.VsTextControl, new TextRange(textViewLines.FirstVisibleLine.Start.Position, textViewLines.LastVisibleLine.End.Position)), myReadonly);
    }

    private void InitChangeManager()
    {
            // Every ViewportRect change, including those made by SyncToVsGuarded, fires a change
            // whose VisibleAreaChange is this scrolling object.
            this.ViewportRect.Change.Advise((Action)(() => this.VsTextControl.FireTextControlChange.Fire(new TextControlChange(this.VsTextControl)
            {
                VisibleAreaChange = this
            })));
    }

    private void InitEvents()
    {
            // One handler instance is shared by all three events, so each bracket can unsubscribe
            // exactly the delegate it subscribed.
            EventHandler FOnViewportChanged = (sender, args) => this.VsTextControl.SyncToVsUnguarded();
            // AddBracket subscribes immediately and unsubscribes when the owner's unguarded
            // disposables are released.
            this.VsTextControl.DisposablesUnguarded.AddBracket((Action)(() => this.VsTextControl.VsTextView.ViewportLeftChanged += FOnViewportChanged), (Action)(() => this.VsTextControl.VsTextView.ViewportLeftChanged -= FOnViewportChanged));
            this.VsTextControl.DisposablesUnguarded.AddBracket((Action)(() => this.VsTextControl.VsTextView.ViewportWidthChanged += FOnViewportChanged), (Action)(() => this.VsTextControl.VsTextView.ViewportWidthChanged -= FOnViewportChanged));
            this.VsTextControl.DisposablesUnguarded.AddBracket((Action)(() => this.VsTextControl.VsTextView.ViewportHeightChanged += FOnViewportChanged), (Action)(() => this.VsTextControl.VsTextView.ViewportHeightChanged -= FOnViewportChanged));
    }

    public override void ScrollTo(PointEx canvasPosition)
    {
      try
      {
                this.VsTextControl.VsTextView.DisplayTextLineContainingBufferPosition(new SnapshotPoint(VsTextControl.VsTextView.TextSnapshot, 0).AssertValid(), (double)((-Math.Max(0.0f, canvasPosition.Y.Value))), ViewRelativePosition.Top);
                // Negative X is clamped to 0 before becoming the horizontal scroll offset.
                this.VsTextControl.VsTextView.ViewportLeft = Math.Max(0.0, canvasPosition.X.Value);
                this.VsTextControl.SyncToVsGuarded();
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    public override void ScrollTo(ITextControlPos position, TextControlScrollType scrolltype)
    {
      try
      {
                VirtualSnapshotPoint virtualSnapshotPoint = position.ToDocVsVirtualSnapshotPoint();
                // A negative offset is logged as an error and clamped to 0 instead of failing the
                // scroll.
                if (virtualSnapshotPoint.Position.Position < 0)
                {
                    ArgumentOutOfRangeException outOfRangeException = new ArgumentOutOfRangeException("position", "Document position offset must be nonnegative.");
                    Logger.LogException(outOfRangeException);
                    virtualSnapshotPoint = new VirtualSnapshotPoint(virtualSnapshotPoint.Position.Snapshot, 0);
                }
                // An offset past the document end is logged and clamped to the document length;
                // for a length of 500 and position 620, the point moves to 500.
                if (virtualSnapshotPoint.Position.Position > this.VsTextControl.Document.GetTextLength())
                {
                    ArgumentOutOfRangeException outOfRangeException = new ArgumentOutOfRangeException("position", "Document position offset cannot go beyond the document end.");
                    Logger.LogException(outOfRangeException);
                    virtualSnapshotPoint = new VirtualSnapshotPoint(virtualSnapshotPoint.Position.Snapshot, this.VsTextControl.Document.GetTextLength());
                }
                // The snapshot length may differ from the document length. If the point is still
                // beyond the snapshot, it moves to Length - 1, so a snapshot of length 480 gives
                // 479.
                if (virtualSnapshotPoint.Position.Position > virtualSnapshotPoint.Position.Snapshot.Length)
                {
                    virtualSnapshotPoint = new VirtualSnapshotPoint(virtualSnapshotPoint.Position.Snapshot, virtualSnapshotPoint.Position.Snapshot.Length - 1);
                }
                VirtualSnapshotSpan span = new VirtualSnapshotSpan(virtualSnapshotPoint, virtualSnapshotPoint);
                // Collapsed outlining around the point is expanded first so the point can actually
                // be displayed. A failure here is only logged, and scrolling still proceeds.
                Logger.Catch((Action)(() => this.VsTextControl.VsTextView.EnsureOutliningExpanded(span.SnapshotSpan, this.myOutliningManagerService)));
        Action<EnsureSpanVisibleOptions> FDoDisplay = opt => Logger.Catch((Action)(() => this.VsTextControl.VsTextView.ViewScroller.EnsureSpanVisible(span, opt)));
        // MinimumScroll is used for MakeCaretVisible, PageDown, AlwaysVisible and
        // SelectAllMakeCaretVisible. AlwaysCenter is used for MoveCaretToView, ScrollUp,
        // ScrollDown and PageUp.
        switch (scrolltype)
        {
          case TextControlScrollType.MakeCaretVisible:
            FDoDisplay.Invoke(EnsureSpanVisibleOptions.MinimumScroll);
            break;
          case TextControlScrollType.MoveCaretToView:
            FDoDisplay.Invoke(EnsureSpanVisibleOptions.AlwaysCenter);
            break;
          case TextControlScrollType.ScrollUp:
            FDoDisplay.Invoke(EnsureSpanVisibleOptions.AlwaysCenter);
            // After centering, ScrollUp additionally puts the line containing the point at the top
            // of the viewport.
            this.VsTextControl.VsTextView.DisplayTextLineContainingBufferPosition(virtualSnapshotPoint.Position, 0.0, ViewRelativePosition.Top);
            break;
          case TextControlScrollType.ScrollDown:
            FDoDisplay.Invoke(EnsureSpanVisibleOptions.AlwaysCenter);
            break;
          case TextControlScrollType.PageUp:
            FDoDisplay.Invoke(EnsureSpanVisibleOptions.AlwaysCenter);
            break;
          case TextControlScrollType.PageDown:
            FDoDisplay.Invoke(EnsureSpanVisibleOptions.MinimumScroll);
            break;
          case TextControlScrollType.AlwaysVisible:
            FDoDisplay.Invoke(EnsureSpanVisibleOptions.MinimumScroll);
            break;
          case TextControlScrollType.SelectAllMakeCaretVisible:
            FDoDisplay.Invoke(EnsureSpanVisibleOptions.MinimumScroll);
            break;
          // Unknown scroll types are logged and fall back to a minimum scroll, so the point still
          // becomes visible.
          default:
            InvalidOperationException invalidOperationException = new InvalidOperationException("Unexpected scroll type.");
            Logger.LogException(invalidOperationException);
            FDoDisplay.Invoke(EnsureSpanVisibleOptions.MinimumScroll);
            break;
        }
        // Re-syncs the viewport rectangle and visible range after scrolling, which fires the
        // visible-area change relayed by InitChangeManager when the rectangle changes.
        this.VsTextControl.SyncToVsGuarded();
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }
  }
}
