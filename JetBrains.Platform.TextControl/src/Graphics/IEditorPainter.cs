using System;
using JetBrains.TextControl.Markup;

namespace JetBrains.TextControl.Graphics
{
  /// <summary>
  /// Draws one paint pass; dispose it when the pass is over.
  /// </summary>
  public interface IEditorPainter : IDisposable
  {
    /// <summary>
    /// Graphics that made this painter and owns its fonts and brushes.
    /// </summary>
    IEditorGraphics Graphics { get; }

    /// <summary>
    /// Paints single character in TextControl.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="font"></param>
    /// <param name="brush"></param>
    /// <param name="c"></param>
    void PutChar(X x, Y y, IEditorFont font, IEditorBrush brush, char c);
    /// <summary>
    /// Paints several characters on one line in TextControl. Passed array range [startOffset, endOffset) is not validated.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="font"></param>
    /// <param name="brush"></param>
    /// <param name="buffer"></param>
    /// <param name="startOffset"></param>
    /// <param name="endOffset"></param>
    void PutChars(X x, Y y, IEditorFont font, IEditorBrush brush, char[] buffer, int startOffset, int endOffset);
    /// <summary>
    /// Paints a filled rectangle in TextControl.
    /// </summary>
    /// <param name="rect"></param>
    /// <param name="brush"></param>
    void FillRect(Rect rect, IEditorBrush brush);
    /// <summary>
    /// Paints an empty rectangle in TextControl.
    /// </summary>
    /// <param name="rect"></param>
    /// <param name="pen"></param>
    void PutRect(Rect rect, IEditorPen pen);
    /// <summary>
    /// Paints a straight line in TextControl.
    /// </summary>
    /// <param name="baseline"></param>
    /// <param name="left"></param>
    /// <param name="right"></param>
    /// <param name="effectType"></param>
    /// <param name="brush"></param>
    void PutLine(Y baseline, X left, X right, EffectType effectType, IEditorPen brush);
  }
}
