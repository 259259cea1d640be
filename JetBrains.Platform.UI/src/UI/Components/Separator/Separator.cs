/*
 * A label that draws a horizontal 3D line for top-left aligned text. It then fills the text area
 * with the background color, and the label paints its text on top. Other alignments paint as a
 * plain label.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace JetBrains.UI.Components.Separator
{
  public class Separator : Label
  {
    private Container components;

    public Separator()
    {
      InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      components = new Container();
    }

    protected override void OnPaint(PaintEventArgs pe)
    {
      Graphics myGraph = pe.Graphics;
      Rectangle rec = ClientRectangle;
      SizeF stringSize = myGraph.MeasureString(Text, Font);

      switch (TextAlign)
      {
        case ContentAlignment.TopLeft:
          // The 2-pixel line sits near the text's vertical middle: text 13 pixels tall gives
          // (13+1)/2 = 7 pixels below the top.
          ControlPaint.DrawBorder3D(myGraph, rec.Left, rec.Top + (int)(stringSize.Height + 1) / 2, rec.Width, 2);
          using (var mySolidBrush = new SolidBrush(BackColor))
          {
            // Covers the line where the text will go, so the line shows only to the right of the
            // text.
            myGraph.FillRectangle(mySolidBrush, rec.Left, rec.Top, stringSize.Width, stringSize.Height);
          }
          break;
      }
      // The base paints the text last, so it lands on the cleared area.
      base.OnPaint(pe);
    }
  }
}
