using System;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// A range of text offsets: from StartOffset up to, not including, EndOffset.
  /// A range with negative offsets is invalid (see <see cref="InvalidRange"/>).
  /// </summary>
  [Serializable]
  public struct TextRange : IEquatable<TextRange>
  {
    public static readonly TextRange InvalidRange = new TextRange(-1, -1);

    private readonly int myStartOffset;
    private readonly int myEndOffset;

    public TextRange(int startOffset, int endOffset)
    {
      myStartOffset = startOffset;
      myEndOffset = endOffset;
    }

    /// <summary>
    /// An empty range at the offset.
    /// </summary>
    public TextRange(int offset) : this(offset, offset)
    {
    }

    public int StartOffset
    {
      get { return myStartOffset; }
    }

    public int EndOffset
    {
      get { return myEndOffset; }
    }

    public int Length
    {
      get { return myEndOffset - myStartOffset; }
    }

    public bool IsEmpty
    {
      get { return myStartOffset == myEndOffset; }
    }

    public bool IsValid
    {
      get { return myStartOffset >= 0 && myEndOffset >= myStartOffset; }
    }

    [Pure]
    public static TextRange FromLength(int startOffset, int length)
    {
      return new TextRange(startOffset, startOffset + length);
    }

    [Pure]
    public static TextRange FromLength(int length)
    {
      return new TextRange(0, length);
    }

    /// <summary>
    /// The smallest range that holds both.
    /// </summary>
    [Pure]
    public TextRange Join(TextRange range)
    {
      return new TextRange(Math.Min(myStartOffset, range.myStartOffset), Math.Max(myEndOffset, range.myEndOffset));
    }

    /// <summary>
    /// The first <paramref name="length"/> characters of the range.
    /// </summary>
    [Pure]
    public TextRange Left(int length)
    {
      return new TextRange(myStartOffset, myStartOffset + length);
    }

    /// <summary>
    /// The last <paramref name="length"/> characters of the range.
    /// </summary>
    [Pure]
    public TextRange Right(int length)
    {
      return new TextRange(myEndOffset - length, myEndOffset);
    }

    [Pure]
    public TextRange Shift(int delta)
    {
      return new TextRange(myStartOffset + delta, myEndOffset + delta);
    }

    /// <summary>
    /// The same range with its offsets in order: [7,3) gives [3,7).
    /// </summary>
    [Pure]
    public TextRange Normalized()
    {
      return myStartOffset <= myEndOffset ? this : new TextRange(myEndOffset, myStartOffset);
    }

    [Pure]
    public bool Contains(int offset)
    {
      return myStartOffset <= offset && offset < myEndOffset;
    }

    /// <summary>
    /// Whether the character at the offset lies in the range.
    /// </summary>
    [Pure]
    public bool ContainsCharIndex(int offset)
    {
      return Contains(offset);
    }

    [Pure]
    public bool Contains(TextRange range)
    {
      return myStartOffset <= range.myStartOffset && range.myEndOffset <= myEndOffset;
    }

    /// <summary>
    /// Whether the ranges overlap or touch: [0,3) and [3,5) intersect.
    /// </summary>
    [Pure]
    public bool Intersects(TextRange range)
    {
      return myStartOffset <= range.myEndOffset && range.myStartOffset <= myEndOffset;
    }

    /// <summary>
    /// Whether the ranges share at least one character: [0,3) and [3,5) do not.
    /// </summary>
    [Pure]
    public bool StrictIntersects(TextRange range)
    {
      return myStartOffset < range.myEndOffset && range.myStartOffset < myEndOffset;
    }

    /// <summary>
    /// The range with its end moved right by <paramref name="delta"/>.
    /// </summary>
    [Pure]
    public TextRange ExtendRight(int delta)
    {
      return new TextRange(myStartOffset, myEndOffset + delta);
    }

    [Pure]
    public TextRange Intersect(TextRange range)
    {
      var start = Math.Max(myStartOffset, range.myStartOffset);
      var end = Math.Min(myEndOffset, range.myEndOffset);
      return start <= end ? new TextRange(start, end) : InvalidRange;
    }

    public bool Equals(TextRange other)
    {
      return myStartOffset == other.myStartOffset && myEndOffset == other.myEndOffset;
    }

    public override bool Equals(object obj)
    {
      return obj is TextRange && Equals((TextRange) obj);
    }

    public override int GetHashCode()
    {
      return (myStartOffset * 397) ^ myEndOffset;
    }

    public static bool operator ==(TextRange left, TextRange right)
    {
      return left.Equals(right);
    }

    public static bool operator !=(TextRange left, TextRange right)
    {
      return !left.Equals(right);
    }

    public override string ToString()
    {
      return IsValid ? string.Format("({0} - {1})", myStartOffset, myEndOffset) : "(invalid)";
    }
  }
}
