/*
 * Keeps a text control's selection as an observable list of position ranges and raises
 * SelectionChanged whenever that list changes. The constructor ties the Ranges property to the
 * text control's lifetime. Writes to it must carry the class's read-only token and pass the
 * shell's reentrancy guard. A handler on the property's Change signal invokes the combined
 * SelectionChanged delegate with the text control as sender. Subclasses fill in how ranges are set
 * and removed, and can use the static helper to turn a range list into an anchor and active end.
 */
namespace JetBrains.TextControl.BaseImpl
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading;

  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.DataFlow;
  using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
  using JetBrains.TextControl.Coords;
  using JetBrains.Util;

  public abstract class TextControlSelectionBase : ITextControlSelection, ISelectionChange
  {
    /// <summary>
    /// Token that subclasses must pass to write Ranges, since the property is made read-only for
    /// everyone else.
    /// </summary>
    protected static readonly StandardPreconditions.ReadonlyToken myReadonly = new StandardPreconditions.ReadonlyToken("TextControlSelectionBase");
    private readonly IProperty<IEquatableList<TextControlPosRange>> myRanges;
    private readonly ITextControl myTextControl;

    protected TextControlSelectionBase([NotNull] ITextControl textcontrol, [NotNull] IShellLocks locks)
    {
      if (textcontrol == null)
      {
        throw new ArgumentNullException("textcontrol");
      }
      if (locks == null)
      {
        throw new ArgumentNullException("locks");
      }
      this.myTextControl = textcontrol;
      var lifetime = this.myTextControl.Lifetime;
      // The selection starts as a single range built from the default TextRange, so Ranges never
      // begins empty.
      this.myRanges =
        new Property<IEquatableList<TextControlPosRange>>(
          lifetime, "Range", new EquatableList<TextControlPosRange>(new[] { TextControlPosRange.FromDocRange(textcontrol, default(TextRange)) }))
          .EnsureReadonly(myReadonly)
          .EnsureGuarded(lifetime, locks.ReentrancyGuard);
      // Each change of Ranges, including one made by a subclass, is forwarded to SelectionChanged
      // subscribers.
      this.myRanges.Change.Advise_NoAcknowledgement(lifetime, args => this.myselected(this.TextControl, EventArgs.Empty));
    }

    /// <summary>
    /// Starts as a no-op delegate, so the change handler can invoke it with no null check while
    /// nobody is subscribed.
    /// </summary>
    private EventHandler myselected = delegate
                                    {
                                    };
    public event EventHandler SelectionChanged
    {
      // Lock-free subscribe: it rebuilds the invocation list from a snapshot and retries whenever
      // another thread swapped the field in between.
      add
      {
        EventHandler orig;
        EventHandler act;
        do
        {
          orig = this.myselected;
          act = (EventHandler)Delegate.Combine(orig, value);
        }
        while (Interlocked.CompareExchange(ref this.myselected, act, orig) != orig);
      }
      // Same compare-and-swap retry loop as add, but it removes the handler from the snapshot.
      remove
      {
        EventHandler orig;
        EventHandler act;
        do
        {
          orig = this.myselected;
          act = (EventHandler)Delegate.Remove(orig, value);
        }
        while (Interlocked.CompareExchange(ref this.myselected, act, orig) != orig);
      }
    }

    public IProperty<IEquatableList<TextControlPosRange>> Ranges
    {
      get { return this.myRanges; }
    }

    public ITextControl TextControl
    {
      get { return this.myTextControl; }
    }

    /// <summary>
    /// Flattens every range into its start and end offsets and takes the overall minimum and
    /// maximum. If the first range's start is not the minimum, the active end is on the left. For
    /// example, the single range (10, 5) gives min 5, which differs from the first value 10, so the
    /// anchor is 10 and the active end is 5. The range (5, 10) gives anchor 5 and active end 10.
    /// Throws on null or empty input.
    /// </summary>
    protected static JetTuple<DocOffsetAndVirtual, DocOffsetAndVirtual> GetAnchorToActiveSpanForContinuousSelection(
      [NotNull] TextControlPosRange[] ranges)
    {
      if (ranges == null)
      {
        throw new ArgumentNullException("ranges");
      }
      if (CollectionUtil.IsEmpty(ranges))
      {
        throw new ArgumentOutOfRangeException("ranges", "The selection ranges list must be nonempty.");
      }

      var list =
        ranges
          .SelectMany(range => new[] { range.Start.ToDocOffsetAndVirtual(), range.End.ToDocOffsetAndVirtual() })
          .ToList();

      var selectionMin = list.Min();
      var selectionMax = list.Max();

      var activeMarkerLeft = selectionMin != list.First();
      var anchor = activeMarkerLeft ? selectionMax : selectionMin;
      var active = activeMarkerLeft ? selectionMin : selectionMax;
      return JetTuple.Of(anchor, active);
    }

    public abstract void RemoveSelection(bool bCollapseToAnchor);

    public abstract void SetRanges(TextControlPosRange[] ranges);
  }
}
