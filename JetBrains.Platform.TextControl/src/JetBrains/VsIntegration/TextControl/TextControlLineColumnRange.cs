using System;
using JetBrains.TextControl;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.VsIntegration.TextControl
{
  /// <summary>
  /// Represents a range in a file between the two given positions.
  /// End position is the first position after the given range.
  /// ie. the open interval [start,end)
  /// </summary>
  public struct TextControlLineColumnRange : IEquatable<TextControlLineColumnRange>
  {
    /// <summary> Character position after the end of the range (exclusive). </summary>
    public readonly JetBrains.TextControl.TextControlLineColumn End;

    /// <summary> Character position at the beginning of the range (inclusive). </summary>
    public readonly JetBrains.TextControl.TextControlLineColumn Start;

    /// <param name="startPosition">The beginning of the range (inclusive).</param>
    /// <param name="endPosition">The end of the range (exclusive). ie, one position past the end.</param>
    public TextControlLineColumnRange(JetBrains.TextControl.TextControlLineColumn startPosition, JetBrains.TextControl.TextControlLineColumn endPosition)
    {
      // The order of the two positions is not checked; ToNormalized puts start before end.
      Start = startPosition;
      End = endPosition;
    }

    /// <param name="startLine">Char line to start range at (inclusive)</param>
    /// <param name="startColumn">Char column on StartCharLine, which is included in the range</param>
    /// <param name="endLine">Char line to end range at (inclusive)</param>
    /// <param name="endColumn">Char column on EndCharLine, which is NOT included in the range (exclusive)</param>
    public TextControlLineColumnRange(Int32<TextControlLine> startLine, Int32<TextControlColumn> startColumn, Int32<TextControlLine> endLine, Int32<TextControlColumn> endColumn)
      : this(new JetBrains.TextControl.TextControlLineColumn(startLine, startColumn), new JetBrains.TextControl.TextControlLineColumn(endLine, endColumn))
    {}

    /// <param name="pos">Both start and end of the range.</param>
    public TextControlLineColumnRange(JetBrains.TextControl.TextControlLineColumn pos)
      : this(pos, pos)
    {}

    public static bool operator ==(TextControlLineColumnRange left, TextControlLineColumnRange right)
    {
      return left.Equals(right);
    }

    public static bool operator !=(TextControlLineColumnRange left, TextControlLineColumnRange right)
    {
      return !left.Equals(right);
    }

    public bool Contains(JetBrains.TextControl.TextControlLineColumn pos)
    {
      // End is included here even though the range is documented as exclusive at End, so the
      // position at End counts as contained.
      return Start <= pos && pos <= End;
    }

    /// <summary>
    /// Only the lines are compared, so every line from Start.Line to End.Line counts, whatever the
    /// columns are.
    /// </summary>
    public bool ContainsLine(Int32<TextControlLine> line)
    {
      return Start.Line <= line && line <= End.Line;
    }

    /// <summary>
    /// The result has the same two positions with the smaller one first; a range from (5,0) to
    /// (2,3) becomes (2,3) to (5,0).
    /// </summary>
    public TextControlLineColumnRange ToNormalized()
    {
      return new TextControlLineColumnRange(JetBrains.TextControl.TextControlLineColumn.Min(Start, End), JetBrains.TextControl.TextControlLineColumn.Max(Start, End));
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
        return false;
      if (!(obj is TextControlLineColumnRange))
        return false;
      return Equals((TextControlLineColumnRange) obj);
    }

    public override int GetHashCode()
    {
      return (End.GetHashCode()*397) ^ Start.GetHashCode();
    }

    public override string ToString()
    {
      return string.Format("[{0} - {1}]", Start, End);
    }

    public bool Equals(TextControlLineColumnRange other)
    {
      // Two ranges with the same endpoints in opposite order are not equal; normalize them first
      // if that matters.
      return other.End.Equals(End) && other.Start.Equals(Start);
    }
  }
}
