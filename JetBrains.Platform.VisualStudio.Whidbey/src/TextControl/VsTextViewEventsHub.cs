/*
 * Subscribes to the native text view's connection point for its event interface and republishes
 * the callbacks as signals: focus gained, focus lost, scroll info changes and caret line changes.
 * The signals and the subscription cookie live on a child lifetime of lifetimeParent, so ending
 * that lifetime disposes the cookie and stops the callbacks. Each callback first checks that the
 * view argument is the wrapped view; otherwise it logs an error and drops the event. Buffer
 * changes are not forwarded.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DataStructures;
using JetBrains.DocumentModel;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.dataStructures;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.VsIntegration.Infra;
using JetBrains.VsIntegration.Interop;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.TextControl;
using Microsoft.VisualStudio.TextManager.Interop;
using IVsTextView = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView;

namespace JetBrains.VsIntegration.Whidbey.TextControl
{
  internal sealed class VsTextViewEventsHub : IVsTextViewEvents
  {
    private readonly IVsTextView myVsTextView;

    #region Reactive properties

    [Guard(Rgc.Ui)] public readonly ISimpleSignal SetFocus;
    [Guard(Rgc.Ui)] public readonly ISimpleSignal KillFocus;
    [Guard(Rgc.Ui)] public readonly ISignal<ScrollRange> ChangeScrollInfo;
    [Guard(Rgc.Ui)] public readonly ISignal<JetTuple<Int32<DocLine>, Int32<DocLine>>> ChangeCaretLine;

    #endregion

    /// <summary>
    /// The signals are created before the connection point is advised, so a callback that arrives
    /// as soon as the subscription exists already has a signal to fire.
    /// </summary>
    public VsTextViewEventsHub([NotNull] Lifetime lifetimeParent, [NotNull] IVsTextView vsTextView,
                               [NotNull] IThreading threading)
    {
      if (lifetimeParent == null) throw new ArgumentNullException("lifetimeParent");

      LifetimeDefinition def = Lifetimes.Define(lifetimeParent, GetType().Name);
      Lifetime life = def.Lifetime;
      def.EnsureEverTerminated_SingleThreaded("VsTextViewEventsHub");
      vsTextView.AssertNotNull();

      myVsTextView = vsTextView;

      SetFocus = new SimpleSignal(life, "SetFocus");
      KillFocus = new SimpleSignal(life, "KillFocus");
      ChangeScrollInfo = new Signal<ScrollRange>(life, "ChangeScrollInfo");
      ChangeCaretLine = new Signal<JetTuple<Int32<DocLine>, Int32<DocLine>>>(life, "ChangeCaretLine");

      life.AddDispose(ConnectionPointVsCookie<IVsTextViewEvents>.CreateSingleThreaded(
        myVsTextView.GetConnectionpointContainerVs(), this, threading));
    }

    #region IVsTextViewEvents Members

    void IVsTextViewEvents.OnChangeCaretLine(Microsoft.VisualStudio.TextManager.Interop.IVsTextView pView, int iNewLine, int iOldLine)
    {
      // The view is compared by reference with the wrapped raw view; on a mismatch, both hash
      // codes are logged in hexadecimal.
      if (pView != myVsTextView.Raw)
      {
        Logger.LogError(
          string.Format("Gotten an event for the wrong view. Expected: {0:X8}, actual: {1:X8}.",
                        myVsTextView.GetHashCode(), ((Object) pView).GetHashCode()));
        return;
      }

      ChangeCaretLine.Fire(JetTuple.Of((Int32<DocLine>) iOldLine, (Int32<DocLine>) iNewLine));
    }

    /// <summary>
    /// Packs the five scroll values into one ScrollRange. The ScrollRange constructor throws if
    /// iBar is neither the horizontal nor the vertical axis.
    /// </summary>
    void IVsTextViewEvents.OnChangeScrollInfo(Microsoft.VisualStudio.TextManager.Interop.IVsTextView pView, int iBar, int iMinUnit, int iMaxUnits,
                                              int iVisibleUnits, int iFirstVisibleUnit)
    {
      if (pView != myVsTextView.Raw)
      {
        Logger.LogError(
          string.Format("Gotten an event for the wrong view. Expected: {0:X8}, actual: {1:X8}.",
                        myVsTextView.GetHashCode(), ((Object) pView).GetHashCode()));
        return;
      }

      ChangeScrollInfo.Fire(new ScrollRange(
                              (IVsTextView.ScrollBarAxis) iBar, iMinUnit, iMaxUnits,
                              iVisibleUnits, iFirstVisibleUnit));
    }

    void IVsTextViewEvents.OnKillFocus(Microsoft.VisualStudio.TextManager.Interop.IVsTextView pView)
    {
      if (pView != myVsTextView.Raw)
      {
        Logger.LogError(
          string.Format("Gotten an event for the wrong view. Expected: {0:X8}, actual: {1:X8}.",
                        myVsTextView.GetHashCode(), ((Object) pView).GetHashCode()));
        return;
      }

      KillFocus.Fire();
    }

    /// <summary>
    /// Buffer changes are ignored and have no signal.
    /// </summary>
    void IVsTextViewEvents.OnSetBuffer(Microsoft.VisualStudio.TextManager.Interop.IVsTextView pView, IVsTextLines pBuffer)
    {
    }

    void IVsTextViewEvents.OnSetFocus(Microsoft.VisualStudio.TextManager.Interop.IVsTextView pView)
    {
      if (pView != myVsTextView.Raw)
      {
        Logger.LogError(
          string.Format("Gotten an event for the wrong view. Expected: {0:X8}, actual: {1:X8}.",
                        myVsTextView.GetHashCode(), ((Object) pView).GetHashCode()));
        return;
      }

      SetFocus.Fire();
    }

    #endregion

    /// <summary>
    /// Immutable snapshot of one scroll info callback. It compares by value over all five fields,
    /// so two ranges from separate callbacks are equal when every field matches.
    /// </summary>
    internal struct ScrollRange : IEquatable<ScrollRange>
    {
      public readonly IVsTextView.ScrollBarAxis iBar;
      public readonly int iFirstVisibleUnit;
      public readonly int iMaxUnits;
      public readonly int iMinUnit;
      public readonly int iVisibleUnits;

      public ScrollRange(IVsTextView.ScrollBarAxis iBar, int iMinUnit, int iMaxUnits, int iVisibleUnits,
                         int iFirstVisibleUnit)
      {
        // Only the two scroll bar axes are accepted; any other value is rejected with an
        // ArgumentException.
        if (iBar != IVsTextView.ScrollBarAxis.Horizontal && iBar != IVsTextView.ScrollBarAxis.Vertical)
          throw new ArgumentException(string.Format("Unexpected scrolling axis {0}.", iBar), "iBar");

        this.iBar = iBar;
        this.iMinUnit = iMinUnit;
        this.iMaxUnits = iMaxUnits;
        this.iVisibleUnits = iVisibleUnits;
        this.iFirstVisibleUnit = iFirstVisibleUnit;
      }

      public static bool operator ==(ScrollRange left, ScrollRange right)
      {
        return left.Equals(right);
      }

      public static bool operator !=(ScrollRange left, ScrollRange right)
      {
        return !left.Equals(right);
      }

      public override bool Equals(object obj)
      {
        if (!(obj is ScrollRange)) return false;

        return Equals((ScrollRange) obj);
      }

      /// <summary>
      /// Folds the fields in declaration order: multiply by 397, then XOR with the next field. For
      /// an axis value of 1, iMinUnit 0 and iMaxUnits 100, the running values are 1, then 397, then
      /// 157609 ^ 100 = 157645. In an unchecked context, later multiplications wrap on overflow.
      /// </summary>
      public override int GetHashCode()
      {
        int hashCode = (int) iBar;
        hashCode = hashCode*397 ^ iMinUnit;
        hashCode = hashCode*397 ^ iMaxUnits;
        hashCode = hashCode*397 ^ iVisibleUnits;
        hashCode = hashCode*397 ^ iFirstVisibleUnit;
        return hashCode;
      }

      /// <summary>
      /// Field-by-field equality. It agrees with GetHashCode, since both use the same five fields.
      /// </summary>
      public bool Equals(ScrollRange other)
      {
        return other.iBar == iBar && other.iMinUnit == iMinUnit && other.iMaxUnits == iMaxUnits &&
               other.iVisibleUnits == iVisibleUnits && other.iFirstVisibleUnit == iFirstVisibleUnit;
      }
    }
  }
}
