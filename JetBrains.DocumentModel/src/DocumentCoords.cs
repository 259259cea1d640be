using System;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.DocumentModel
{
  /// <summary>
  /// A zero-based line and column in a document; the column counts characters from the line start
  /// (tabs are one character).
  /// </summary>
  public struct DocumentCoords : IEquatable<DocumentCoords>
  {
    public readonly Int32<DocLine> Line;
    public readonly Int32<DocColumn> Column;

    public DocumentCoords(Int32<DocLine> line, Int32<DocColumn> column)
    {
      Line = line;
      Column = column;
    }

    public bool Equals(DocumentCoords other)
    {
      return Line == other.Line && Column == other.Column;
    }

    public override bool Equals(object obj)
    {
      return obj is DocumentCoords && Equals((DocumentCoords) obj);
    }

    public override int GetHashCode()
    {
      return ((int) Line * 397) ^ (int) Column;
    }

    public static bool operator ==(DocumentCoords left, DocumentCoords right)
    {
      return left.Equals(right);
    }

    public static bool operator !=(DocumentCoords left, DocumentCoords right)
    {
      return !left.Equals(right);
    }

    /// <summary>Earlier in the document: on an earlier line, or on the same line at a smaller column.</summary>
    public static bool operator <(DocumentCoords left, DocumentCoords right)
    {
      return left.Line < right.Line || (left.Line == right.Line && left.Column < right.Column);
    }

    public static bool operator >(DocumentCoords left, DocumentCoords right)
    {
      return right < left;
    }

    public override string ToString()
    {
      return string.Format("({0},{1})", Line, Column);
    }
  }
}
