/*
 * A painter reports through IsHandled which items it takes, measures them with GetSize, and paints
 * them with Draw in one of three modes plus a hover flag.
 */
using System.Drawing;

namespace JetBrains.UI.Components.CustomListBox
{
  public enum DrawMode
  {
    Normal,
    Selected,
    Highlighted
  }

  public interface IItemPainter<T>
  {
    bool IsHandled(T item);
    Size GetSize(T item, IGraphicsContainer g);
    void Draw(T item, Graphics g, Rectangle rect, DrawMode drawMode, bool hovered);
  }
}
