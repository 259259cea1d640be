using JetBrains.DocumentModel;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.Impl;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl
{
  /// <summary>
  /// Describes the visual structure of the text control based on the document data and visual settings. Columns are indexed by row, then by column. Indexing is zero-based.
  /// </summary>
  public interface IRowModel
  {
    /// <summary>
    /// Returns the number of rows.
    /// </summary>
    Int32<TextControlLine> GetRowCount();

    /// <summary>
    /// Returns visual row by index.
    /// </summary>
    /// <param name="index">Valid index of the row.</param>
    /// <returns>Visual row.</returns>
    IRow GetRow(Int32<TextControlLine> index);

    /// <summary>
    /// Returns visual row index, based on a document offset.
    /// </summary>
    /// <param name="documentOffset">Valid document offset.</param>
    /// <returns></returns>
    Int32<TextControlLine> GetRowIndex(int documentOffset);

    /// <summary>
    /// Returns the visual description of the column at the given model position.
    /// </summary>
    /// <param name="visualPosition">Valid visual position.</param>
    /// <returns></returns>
    Column GetColumn(TextControlLineColumn visualPosition);
  }
}
