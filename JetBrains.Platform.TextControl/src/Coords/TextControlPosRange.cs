/*
 * Pairs two positions of a text control as a range. The factory methods build one from document
 * offsets, a document line/column range or a visual line/column range by asking the control's
 * Coords for one position per end. The normalized conversions ask each end for the same kind of
 * coordinate and swap the two when the end comes first, so the result is ordered whatever the
 * selection direction. ToRetained freezes both ends. Equality is ordered: two ranges are equal
 * only if their starts are equal and their ends are equal.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.Util;
using JetBrains.VsIntegration.TextControl;

namespace JetBrains.TextControl.Coords
{
  /// <summary>
  /// A range between two positions of a text control. The start may lie after the end (a selection
  /// made backwards); the normalized conversions order the two ends.
  /// </summary>
  public sealed class TextControlPosRange : IEquatable<TextControlPosRange>
  {
    /// <summary>
    /// Either end may come first in the text; nothing here orders them.
    /// </summary>
    [NotNull]
    public readonly ITextControlPos Start;

    [NotNull]
    public readonly ITextControlPos End;

    public TextControlPosRange([NotNull] ITextControlPos start, [NotNull] ITextControlPos end)
    {
      if (start == null)
        throw new ArgumentNullException("start");
      if (end == null)
        throw new ArgumentNullException("end");
      Start = start;
      End = end;
    }

    [NotNull]
    public static TextControlPosRange FromDocRange([NotNull] ITextControl textControl, TextRange range)
    {
      // The null check of the text control is done by the overload this calls.
      return FromDocRange(textControl, range.StartOffset, range.EndOffset);
    }

    [NotNull]
    public static TextControlPosRange FromDocRange([NotNull] ITextControl textControl, int startOffset, int endOffset)
    {
      if (textControl == null)
        throw new ArgumentNullException("textControl");
      // Both ends are document offset positions, so their conversions run through the view each
      // time they are used.
      return new TextControlPosRange(textControl.Coords.FromDocOffset(startOffset), textControl.Coords.FromDocOffset(endOffset));
    }

    [NotNull]
    public static TextControlPosRange FromDocLineColumnRange([NotNull] ITextControl textControl, DocLineColumnRange range)
    {
      if (textControl == null)
        throw new ArgumentNullException("textControl");
      return new TextControlPosRange(textControl.Coords.FromDocLineColumn(range.Start), textControl.Coords.FromDocLineColumn(range.End));
    }

    [NotNull]
    public static TextControlPosRange FromTextControlLineCol([NotNull] ITextControl textControl, TextControlLineColumnRange range)
    {
      if (textControl == null)
        throw new ArgumentNullException("textControl");
      return new TextControlPosRange(textControl.Coords.FromTextControlLineColumn(range.Start), textControl.Coords.FromTextControlLineColumn(range.End));
    }

    /// <summary>
    /// The document offsets of the two ends, the smaller first.
    /// </summary>
    public TextRange ToDocRangeNormalized()
    {
      int start = Start.ToDocOffset();
      int end = End.ToDocOffset();
      // Offsets 20 and 5 give TextRange(5, 20). Equal offsets keep their order and give an empty
      // range.
      return start <= end ? new TextRange(start, end) : new TextRange(end, start);
    }

    public DocLineColumnRange ToDocLineColumnRangeNormalized()
    {
      DocumentCoords start = Start.ToDocLineColumn();
      DocumentCoords end = End.ToDocLineColumn();
      // Only a strictly smaller end swaps the two, so equal coordinates keep their order.
      return end < start ? new DocLineColumnRange(end, start) : new DocLineColumnRange(start, end);
    }

    public TextControlLineColumnRange ToTextControlLineColumnRangeNormalized()
    {
      TextControlLineColumn start = Start.ToTextControlLineColumn();
      TextControlLineColumn end = End.ToTextControlLineColumn();
      return end < start ? new TextControlLineColumnRange(end, start) : new TextControlLineColumnRange(start, end);
    }

    /// <summary>
    /// The range with both ends retained (<see cref="ITextControlPos.ToRetainedPos"/>).
    /// </summary>
    [NotNull]
    public TextControlPosRange ToRetained()
    {
      // Each end is frozen on its own; an end that is already retained is kept as it is.
      return new TextControlPosRange(Start.ToRetainedPos(), End.ToRetainedPos());
    }

    public bool Equals([CanBeNull] TextControlPosRange other)
    {
      if (ReferenceEquals(null, other))
        return false;
      if (ReferenceEquals(this, other))
        return true;
      // Each end's Equals compares position kind and coordinates, so a range with ends of another
      // kind is unequal even when it covers the same text. A backwards range is likewise unequal
      // to its forward twin.
      return Start.Equals(other.Start) && End.Equals(other.End);
    }

    public override bool Equals([CanBeNull] object obj)
    {
      return Equals(obj as TextControlPosRange);
    }

    public override int GetHashCode()
    {
      // Order-sensitive like Equals: swapping Start and End generally changes the hash.
      return (Start.GetHashCode() * 397) ^ End.GetHashCode();
    }

    public static bool operator ==([CanBeNull] TextControlPosRange left, [CanBeNull] TextControlPosRange right)
    {
      return Equals(left, right);
    }

    public static bool operator !=([CanBeNull] TextControlPosRange left, [CanBeNull] TextControlPosRange right)
    {
      return !Equals(left, right);
    }

    public override string ToString()
    {
      return string.Format("[{0} - {1}]", Start, End);
    }
  }
}
