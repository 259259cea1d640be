using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.DocumentModel
{
  /// <summary>
  /// A range of a document given by the line and column of its start and end; both ends belong to
  /// the range.
  /// </summary>
  public struct DocLineColumnRange
  {
    public readonly DocumentCoords Start;
    public readonly DocumentCoords End;

    public DocLineColumnRange(DocumentCoords start, DocumentCoords end)
    {
      Start = start;
      End = end;
    }

    /// <summary>The empty range at a position.</summary>
    public DocLineColumnRange(DocumentCoords position)
      : this(position, position)
    {
    }

    public bool Contains(DocumentCoords position)
    {
      return !(position < Start) && !(position > End);
    }

    public bool ContainsLine(Int32<DocLine> line)
    {
      return Start.Line <= line && line <= End.Line;
    }

    public override string ToString()
    {
      return string.Format("{0}-{1}", Start, End);
    }
  }
}
