using System;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl
{
  public struct TextControlLineColumn : IEquatable<TextControlLineColumn>
  {
    public readonly Int32<TextControlColumn> Column;
    public readonly Int32<TextControlLine> Line;

    /// <summary> Creates a new position having the specified line/column at a given point. </summary>
    public TextControlLineColumn(Int32<TextControlLine> line, Int32<TextControlColumn> column)
    {
      // E.g. a line of -1 throws ArgumentOutOfRangeException naming "line".
      if (line < Int32<TextControlLine>.O)
        throw new ArgumentOutOfRangeException("line", line, "The line number must be nonnegative.");
      if (column < Int32<TextControlColumn>.O)
        throw new ArgumentOutOfRangeException("column", column, "The column number must be nonnegative.");

      Line = line;
      Column = column;
    }

    public static TextControlLineColumn Max(TextControlLineColumn left, TextControlLineColumn right)
    {
      if (left.Line < right.Line)
        return right;
      if (left.Line > right.Line)
        return left;
      // On equal lines the larger column wins; on a full tie the left argument is returned.
      return left.Column < right.Column ? right : left;
    }

    public static TextControlLineColumn Min(TextControlLineColumn left, TextControlLineColumn right)
    {
      if (left.Line < right.Line)
        return left;
      if (left.Line > right.Line)
        return right;
      // On a full tie the right argument is returned.
      return left.Column < right.Column ? left : right;
    }

    public static bool operator ==(TextControlLineColumn left, TextControlLineColumn right)
    {
      return left.Equals(right);
    }

    public static bool operator >(TextControlLineColumn left, TextControlLineColumn right)
    {
      return right < left;
    }

    public static bool operator >=(TextControlLineColumn left, TextControlLineColumn right)
    {
      return right <= left;
    }

    public static bool operator !=(TextControlLineColumn left, TextControlLineColumn right)
    {
      return !left.Equals(right);
    }

    public static bool operator <(TextControlLineColumn left, TextControlLineColumn right)
    {
      // E.g. (2, 9) < (3, 0) because the line decides first, and (3, 1) < (3, 4) by column.
      return left.Line < right.Line || (left.Line == right.Line && left.Column < right.Column);
    }

    public static bool operator <=(TextControlLineColumn left, TextControlLineColumn right)
    {
      return left.Line < right.Line || (left.Line == right.Line && left.Column <= right.Column);
    }

    /// <summary> Returns a TextControlLineColumn at the start of this one's TextControlLine. </summary>
    public TextControlLineColumn GetStartOfRow()
    {
      return new TextControlLineColumn(Line, Int32<TextControlColumn>.O);
    }

    /// <summary> Returns a TextControlLineColumn with a column number offset by horizontal delta from that of this object. </summary>
    public TextControlLineColumn OffsetHorizontally(Int32<TextControlColumn> nColumnDelta)
    {
      // The result goes through the constructor, so column 3 with delta -5 gives -2 and throws.
      return new TextControlLineColumn(Line, Column + nColumnDelta);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
        return false;
      return obj is TextControlLineColumn && Equals((TextControlLineColumn) obj);
    }

    public override int GetHashCode()
    {
      // Mixes the line times 397 with the column; equal positions hash alike.
      return ((int) Line*397) ^ (int) Column;
    }

    public override string ToString()
    {
      return string.Format("(Txt Ln {0} Col {1})", Line, Column);
    }

    public bool Equals(TextControlLineColumn other)
    {
      return other.Line == Line && other.Column == Column;
    }
  }
}
