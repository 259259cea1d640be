using JetBrains.DataFlow;
using JetBrains.TextControl.Graphics;

namespace JetBrains.TextControl.Coords
{
  /// <summary>
  /// Scrolling of a text control: the visible part of the canvas and of the text, and scrolling to a
  /// point or a position.
  /// </summary>
  public interface ITextControlScrolling
  {
    /// <summary>
    /// The visible part of the canvas, in canvas coordinates.
    /// </summary>
    IProperty<Rect> ViewportRect { get; }

    /// <summary>
    /// The text range from the top-left to the bottom-right corner of the viewport.
    /// </summary>
    IProperty<TextControlPosRange> ViewportRange { get; }

    /// <summary>
    /// Scrolls so that the given canvas point is the top-left corner of the viewport.
    /// </summary>
    void ScrollTo(PointEx canvasPosition);

    /// <summary>
    /// Scrolls the position into view as the scroll type says.
    /// </summary>
    void ScrollTo(ITextControlPos position, TextControlScrollType scrollType);
  }
}
