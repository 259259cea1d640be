/*
 * A table layout panel that paints its client area with one chosen color, grows and shrinks to its
 * content, fills its parent and has no margin.
 */
namespace JetBrains.UI.CommonControls
{
  using System.Drawing;
  using System.Windows.Forms;

  public class TableLayoutPanelColored : SafeTableLayoutPanel
  {
    private Color myColorFill;

    public TableLayoutPanelColored(Color fillcolor)
      : this()
    {
      myColorFill = fillcolor;
    }

    private TableLayoutPanelColored()
    {
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      Dock = DockStyle.Fill;
      Margin = new Padding(0);
    }

    public Color FillColor
    {
      get { return myColorFill; }
      set
      {
        // Equal colors skip the repaint; a new color calls Invalidate so OnPaintBackground redraws
        // with it.
        if (myColorFill == value)
          return;

        myColorFill = value;
        Invalidate();
      }
    }

    protected override void OnPaintBackground(PaintEventArgs args)
    {
      using (var brush = new SolidBrush(FillColor))
        args.Graphics.FillRectangle(brush, ClientRectangle);
    }
  }
}
