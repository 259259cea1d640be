/*
 * A provider creates an IEditorGraphics for a WinForms control and its back color. That object
 * hands out fonts, brushes and pens, and creates painters over a System.Drawing.Graphics shifted
 * by a scrolling offset.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.TextControl.Markup;
using JetBrains.UI;
using JetBrains.Util;

namespace JetBrains.TextControl.Graphics
{
  public interface IEditorGraphics : IDisposable
  {
    [NotNull]
    IEditorFont GetEditorFont(FontAttributes faceName);

    [NotNull]
    IEditorBrush GetBrush(Color color);

    [NotNull]
    IEditorPen GetPen(Color color);

    [NotNull] IEditorPainter CreatePainter([NotNull] System.Drawing.Graphics graphics, PointEx scrollingOffset);
  }


  public interface IEditorGraphicsProvider
  {
    [NotNull]
    IEditorGraphics CreateEditorGraphics([NotNull] Control control, Color backColor);
  }
}
