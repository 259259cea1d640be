/*
 * Keeps the shared Ranges property in step with the Visual Studio text view's selection, and
 * pushes selections requested through this API back into the view. The constructor subscribes to
 * the view's SelectionChanged event, which calls the owner's SyncToVsUnguarded. It also advises
 * Ranges so that every change fires a TextControlChange on the owner. SyncToVsGuarded reads the
 * anchor point, the active point and the selected spans. It works out the selection direction from
 * where those points sit on the first and last span, then stores the spans as ranges ordered from
 * the anchor side. SetRanges and RemoveSelection write the selection and caret into the view and
 * then call the owner's SyncToVsGuarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using System.Windows;
using JetBrains.VsIntegration.DevTen.Interop.Shim;
using JetBrains.TextControl;
using JetBrains.TextControl.BaseImpl;
using JetBrains.TextControl.Coords;
using Microsoft.VisualStudio.Text;
using JetBrains.TextControl.Impl;
using Microsoft.VisualStudio.Text.Editor;
using JetBrains.Threading;
using JetBrains.Application;

namespace JetBrains.VsIntegration.DevTen.TextControl
{
  internal sealed class VsTextControlSelectionDevTen : TextControlSelectionBase
  {
    private readonly VsTextControlDevTen myVsTextControl;


    /// <summary>
    /// myVsTextControl is assigned before both init calls because the handlers they register read
    /// it.
    /// </summary>
    public VsTextControlSelectionDevTen([NotNull] VsTextControlDevTen owner, IShellLocks locks)
      : base(owner, locks)
    {
      if (owner == null) throw new ArgumentNullException("owner");
      myVsTextControl = owner;

      InitTrackSel();
      InitChangeManager();
    }

    [Guard(Rgc.NoTerminationCheck)]
    internal void SyncToVsGuarded()
    {
      if (myVsTextControl.IsVsDead) return;
      var anchorPoint = myVsTextControl.VsTextView.Selection.AnchorPoint.AssertValid();
      var activePoint = myVsTextControl.VsTextView.Selection.ActivePoint.AssertValid();
      ICollection<VirtualSnapshotSpan> spans = myVsTextControl.VsTextView.Selection.VirtualSelectedSpans;

      // An empty span list would make First() and Last() below throw, so it is logged and replaced
      // by one span from anchor to active.
      if (spans.IsEmpty())
      {
        Logger.LogException(new InvalidOperationException("Visual Studio has provided no selection spans."));
        spans = new[] { new VirtualSnapshotSpan(myVsTextControl.VsTextView.Selection.AnchorPoint, myVsTextControl.VsTextView.Selection.ActivePoint) };
      }

      // Non-zero vector if anchor is in start or end position.
      Vector anchDir = new Vector(0, 0);
      Vector currDir = new Vector(0, 0);
      // The X sign records whether the anchor is at a span Start (+1) or End (-1). The Y sign
      // records whether it is on the first span (+1) or the last (-1). With a single span, first
      // and last are the same span, so the first-span tests win. For example, an anchor at the
      // single span's End gives (-1,1).
      if (anchorPoint == spans.First().Start)
        anchDir = new Vector(1, 1);
      else if (anchorPoint == spans.First().End)
        anchDir = new Vector(-1, 1);
      else if (anchorPoint == spans.Last().Start)
        anchDir = new Vector(1, -1);
      else if (anchorPoint == spans.Last().End)
        anchDir = new Vector(-1, -1);

      // Non-zero vector if current is in start or end position.
      if (activePoint == spans.Last().End)
        currDir = new Vector(1, 1);
      else if (activePoint == spans.Last().Start)
        currDir = new Vector(-1, 1);
      else if (activePoint == spans.First().End)
        currDir = new Vector(1, -1);
      else if (activePoint == spans.First().Start)
        currDir = new Vector(-1, -1);

      // Visual Studio bug: If the tripple-click was done with VirtualSpace=false,
      // Visual Studio may report a single selection span that doesn't contain the caret point.
      if ((currDir == new Vector(0, 0)) &&
          (activePoint == anchorPoint) &&
          (spans.IsSingle()) &&
          (!spans.Single().Contains(activePoint)))
      {
        // This treats the case as a forward, empty selection at the shared point, so the direction
        // check below passes.
        anchDir = currDir = new Vector(1, 1);
        spans = new[] { new VirtualSnapshotSpan(anchorPoint, activePoint) };
      }

      // The active point's vector is built with mirrored rules, so a consistent selection gives
      // equal vectors. If they differ, or the active point matched no endpoint, Ranges is left
      // unchanged.
      if ((currDir == new Vector(0, 0)) || (currDir != anchDir))
      {
        var exx = new InvalidOperationException("Failed to detect the VS selection direction.");
        Logger.LogException(exx);
        return;
      }

      IEnumerable<JetTuple<DocOffsetAndVirtual, DocOffsetAndVirtual>> selRanges =
        spans.Select(span => JetTuple.Of(span.Start.AsDocOffsetAndVirtual(), span.End.AsDocOffsetAndVirtual()));

      // Normalize selection direction.
      if (anchDir.X < 0)
        selRanges = selRanges.Select(tuple => JetTuple.Of(tuple.B, tuple.A));
      // A negative Y means the anchor is on the last span, so the span order is reversed to put it
      // first.
      if (anchDir.Y < 0)
        selRanges = selRanges.Reverse();

      IEnumerable<TextControlPosRange> ranges =
        selRanges.Select(tuple => new TextControlPosRange(
          TextControl.Coords.FromDocOffsetAndVirtual(tuple.A),
          TextControl.Coords.FromDocOffsetAndVirtual(tuple.B)));
      // ToList evaluates the lazy Select chain here, once, before the whole list replaces Ranges.
      Ranges.SetValue(new EquatableList<TextControlPosRange>(ranges.ToList()), myReadonly);
    }

    private void InitChangeManager()
    {
      // This lasts for the control's Lifetime; each Ranges change raises one TextControlChange
      // that carries this selection.
      this.Ranges.Change.Advise_NoAcknowledgement(
        myVsTextControl.Lifetime,
        (PropertyChangedEventArgs<IEquatableList<TextControlPosRange>> args) =>
          {
            myVsTextControl.FireTextControlChange.Fire(new TextControlChange(myVsTextControl) { SelectionChange = this });
          }
        );
    }

    private void InitTrackSel()
    {
      var view = myVsTextControl.VsTextView;
      EventHandler FOnVsSelectionChanged =
        (sender, args) =>
        {
          myVsTextControl.SyncToVsUnguarded();
        };
      // The handler is attached now and detached when DisposablesUnguarded is disposed.
      myVsTextControl.DisposablesUnguarded.AddBracket(
        () => { view.Selection.SelectionChanged += FOnVsSelectionChanged; },
        () => { view.Selection.SelectionChanged -= FOnVsSelectionChanged; }
        );
    }

    public override void RemoveSelection(bool bCollapseToAnchor)
    {
      // Both selection ends and the caret go to the same point, which leaves an empty selection
      // there.
      var virt = (bCollapseToAnchor ? this.GetAnchorPoint() : this.GetActivePoint()).ToDocVsVirtualSnapshotPoint();
      myVsTextControl.VsTextView.Selection.Select(virt, virt);
      myVsTextControl.VsTextView.Caret.MoveTo(virt);
      this.myVsTextControl.SyncToVsGuarded();
    }

    public override void SetRanges(TextControlPosRange[] ranges)
    {
      // Only one anchor-to-active pair is derived from the ranges, so the view receives a single
      // continuous selection.
      var anchorToActive = GetAnchorToActiveSpanForContinuousSelection(ranges);
      var vsAnchor = anchorToActive.A.ToVsVirtualSnapshotPoint(myVsTextControl.VsTextView);
      var vsActive = anchorToActive.B.ToVsVirtualSnapshotPoint(myVsTextControl.VsTextView);

      // Scroll into place first.
      myVsTextControl.VsTextView.Caret.MoveTo(vsActive);

      // Now set the actual selection anchor,active.
      vsAnchor =  vsAnchor.TranslateTo(myVsTextControl.VsTextView.TextSnapshot);
      // The points are mapped onto the view's current snapshot so that Select receives points of
      // the snapshot it shows.
      vsActive =  vsActive.TranslateTo(myVsTextControl.VsTextView.TextSnapshot);
      // Invokes the handler registered above.
      myVsTextControl.VsTextView.Selection.Select(vsAnchor, vsActive);

      // Make sure everything is as expected.
      this.myVsTextControl.SyncToVsGuarded();
    }
  }
}
