using JetBrains.DocumentModel;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.Impl;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl
{
  /// <summary>
  /// Describes a visible text control row, i.e. a physical look.
  /// </summary>
  public interface IRow
  {
    /// <summary>
    /// Visual index.
    /// </summary>
    Int32<TextControlLine> Index { get; }
    /// <summary>
    /// Start document offset of characters within that row, including virtual TAB space characters.
    /// </summary>
    int StartOffset { get; }
    /// <summary>
    /// End document offset, up to and including row delimiters.
    /// </summary>
    int EndOffset { get; }
    /// <summary>
    /// Returns the number of columns in this visible row.
    /// </summary>
    /// <returns></returns>
    Int32<TextControlColumn> GetColumnCount();
    /// <summary>
    /// Last column returned by <see cref="GetColumnCount"/>. -1 is returned if the row has no columns.
    /// </summary>
    /// <remarks>
    /// This never returns columns that are beyond the EOL (apart from the EOL column itself), even
    /// if the caret is there. In other words, "row like" state of the text control is not taken into
    /// account.
    /// </remarks>
    Int32<TextControlColumn> GetEOLColumnIndex();

    /// <summary>
    /// Returns a column by visual index.
    /// </summary>
    /// <param name="column">Visual column index [0, <see cref="GetColumnCount"/>), or <see cref="TextControlColumn.INVALID"/> to return the boudnary column.</param>
    /// <returns></returns>
    Column GetColumn(Int32<TextControlColumn> column);

    /// <summary>
    /// Returns type of the given physical column.
    /// </summary>
    /// <param name="column">Physical column index [0, <see cref="GetColumnCount"/>), or <see cref="TextControlColumn.INVALID"/> to return the boudnary column.</param>
    /// <returns></returns>
    ColumnType GetColumnType(Int32<TextControlColumn> column);

    /// <summary>
    /// Computes the document selection end offset (inclusive) for the given terminal visual position.
    /// </summary>
    /// <remarks>
    /// Example: given a tab virtual space at document offset 5 (zero-based), and a non-virtual space position,
    /// the function will return the document offset of the character succeeding this tab virtual space. Conversely,
    /// if the underlying non-virtual space position is to the left, the function will return 5, i.e. tab position.
    /// Another example: given a tab virtual space at document offset 5 (zero-based), the document offset for the
    /// following character at offset 6 and a virtual space position, the function will return offset 5, i.e. tab
    /// position.
    /// </remarks>
    /// <param name="column">
    /// Zero-based index of the column of interest, with a possibility to specify special index constants <see cref="TextControlColumn"/>. 
    /// </param>
    /// <returns>Document offset.</returns>
    int GetDocumentOffset(Int32<TextControlColumn> column);

    /// <summary>
    /// Returns the visual column index for the given document offset, or <see cref="TextControlColumn.INVALID"/> if the document offset is beyond the end of the <see cref="IRow"/>.
    /// </summary>
    /// <param name="documentOffset">Non-negative zero-based document column offset.</param>
    /// <returns>Visual column index, see above.</returns>
    Int32<TextControlColumn> GetColumnByOffset(int documentOffset);
  }
}
