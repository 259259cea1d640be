using System;
using System.Collections.Generic;
using JetBrains.DocumentModel;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.VsIntegration.TextControl
{
  /// <summary>
  /// The collapsed (hidden) regions of an editor view, in document coordinates, looked up by
  /// position or by line.
  /// </summary>
  public interface IVisualPositionRangesHash
  {
    /// <summary>
    /// The region containing the position, or null.
    /// </summary>
    DocLineColumnRange? FindContainingRange(DocumentCoords pos);

    /// <summary>
    /// The region containing the line, or null.
    /// </summary>
    DocLineColumnRange? FindContainingRangeByLine(Int32<DocLine> line);

    /// <summary>
    /// Calls the delegate for every region, in order.
    /// </summary>
    void VisitAllColapserRegions(Action<DocLineColumnRange> @delegate);

    /// <summary>
    /// The regions sorted by position.
    /// </summary>
    IList<DocLineColumnRange> SortedRanges { get; }

    /// <summary>
    /// Calls <paramref name="before"/> for every region starting before the position and
    /// <paramref name="contining"/> for every region containing it.
    /// </summary>
    void VisitColapsedRegionsBefore(DocumentCoords pos, Action<DocLineColumnRange> before, Action<DocLineColumnRange> contining);
  }
}
