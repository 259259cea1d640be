using JetBrains.TextControl.Graphics;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl
{
  /// <summary>
  /// The editor canvas: where the rows and columns of a text control lie, in canvas coordinates.
  /// </summary>
  public interface ITextControlCanvas
  {
    /// <summary>
    /// The left edge of a column in a row.
    /// </summary>
    X GetColumnX(IRow row, Int32<TextControlColumn> column);

    Width GetRowWidth(IRow row);

    Height GetRowHeight(IRow row);

    /// <summary>
    /// The top edge of a row.
    /// </summary>
    Y GetRowY(IRow row);

    /// <summary>
    /// The size of the whole canvas, that is of all rows.
    /// </summary>
    Height GetExtentHeight();

    Width GetExtentWidth();
  }
}
