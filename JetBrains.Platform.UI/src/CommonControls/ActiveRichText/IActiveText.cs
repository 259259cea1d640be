/*
 * Contract for a rich text view that paints FormattedText, measures its height for a width,
 * follows mouse moves and returns the anchor found at a point.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JetBrains.CommonControls.ActiveRichText
{
  public interface IActiveText
  {
    IColorScheme ColorScheme { get; set; }

    FormattedText Content { get; set; }

    void Paint(PaintEventArgs paintEventArgs);

    int CalculateHeight(Graphics graphics, int width);

    Font DefaultFont { get; set; }


    void NotifyMouseMove(MouseEventArgs mouseEventArgs);

    string GetAnchor(Point point);
  }
}
