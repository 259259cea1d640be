using JetBrains.TextControl.Graphics;

namespace JetBrains.TextControl.Impl.Painting
{
  /// <summary>
  /// Paints the text for a single visual row.
  /// </summary>
  internal interface ILinePainter
  {
    /// <summary>
    /// Paints the line.
    /// </summary>
    /// <param name="painter"></param>
    /// <param name="yRow"></param>
    /// <param name="baselineRow"></param>
    /// <param name="currentLeft">Starting column's left offset including margin and tabification and scrolling</param>
    /// <param name="x">Starting column's current font's left offset including margin and tabification, without scrolling</param>
    /// <param name="rowHeight"></param>
    void DoPaint(IEditorPainter painter, Y yRow, Y baselineRow, X currentLeft, X x, Height rowHeight);
    /// <summary>
    /// Moves the painter to an offset in the markup; updateCurrent tells whether the current
    /// attributes are loaded there too.
    /// </summary>
    bool GoToOffset(TextControlMarkup markup, int offset, bool updateCurrent);
    /// <summary>
    /// Draws the marker for an end of line that is otherwise not shown.
    /// </summary>
    void PaintInvisibleEOL(IRow row, Rect bounds, IEditorPainter painter);

    /// <summary>
    /// Whether the line painter needs texts to be extended beyond the visible EOL.
    /// </summary>
    bool ShouldExtendBeyondEOL { get; }

    /// <summary>
    /// Whether the rows should have the exact same column counts.
    /// </summary>
    bool NeedExactColumns { get; }
  }
}
