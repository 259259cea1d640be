/*
 * Lays out and paints a FormattedText inside a rectangle and maps points back to link anchors.
 * Setting Content or DefaultFont discards the cached TextMarkup. Paint and CalculateHeight rebuild
 * it through BuildMarkup whenever it is missing or was built for another size, so alternating
 * sizes cause a rebuild each time. Paint also records the clip rectangle's origin, which GetAnchor
 * later subtracts to turn control coordinates into markup coordinates, so anchors are located
 * relative to the last paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.UI.CommonControls.Fonts;

namespace JetBrains.CommonControls.ActiveRichText.Impl
{
  public class ActiveText : IActiveText
  {
    public ActiveText(FontsManager fontsManager)
    {
      myFontsManager = fontsManager;
    }

    public Font DefaultFont
    {
      get { return myDefaultFont; }
      set
      {
        myDefaultFont = value;
        myMarkup = null;
      }
    }

    public IColorScheme ColorScheme
    {
      get { return myColorScheme; }
      // Colors are resolved from the scheme at paint time, so changing the scheme needs no markup
      // rebuild.
      set { myColorScheme = value; }
    }

    public FormattedText Content
    {
      get { return myContent; }
      set
      {
        myContent = value;
        myMarkup = null;
      }
    }

    public void Paint(PaintEventArgs paintEventArgs)
    {
      if (paintEventArgs == null)
      {
        throw new ArgumentNullException("paintEventArgs");
      }

      Graphics graphics = paintEventArgs.Graphics;
      if (graphics == null)
      {
        throw new ArgumentException("paintEventArgs.Graphics != null");
      }

      // Text offset
      myClipOffset = paintEventArgs.ClipRectangle.Location;

      // The clip size is the layout size, so text wraps at the clip width.
      BuildMarkup(paintEventArgs.ClipRectangle.Size, graphics);

      // Content is empty
      if (myMarkup == null)
      {
        return;
      }

      float top = paintEventArgs.ClipRectangle.Top;
      // Lines stack downward from the clip top and parts run rightward from the clip left, using
      // the widths and heights measured by MarkupBuilder.
      foreach (TextMarkup.MarkedLine markedLine in myMarkup.Lines)
      {
        float left = paintEventArgs.ClipRectangle.Left;
        foreach (TextMarkup.MarkedPart markedPart in markedLine.Parts)
        {
          TextPart textPart = markedPart.TextPart;

          using (Brush fgBrush = new SolidBrush(GetColor(textPart.ForeColor)))
          using (Brush newBgBrush = new SolidBrush(GetColor(textPart.BackColor)))
          {
            Brush bgBrush = newBgBrush;
            float partStart = left;
            paintEventArgs.Graphics.FillRectangle(
              bgBrush, left, top, markedPart.Width, markedLine.Height);
            string text = markedPart.Text;
            // Characters are drawn one by one at cumulative widths from FontWrapper, so painted
            // positions match the measured layout.
            for (int i = text.Length, j = 0; j < i; j++)
            {
              char c = text[j];
              SizeF charSize = markedPart.Font.GetCharacterSize(c);
              paintEventArgs.Graphics.DrawString(
                new string(c, 1), markedPart.Font.Font, fgBrush, left, top);
              left += charSize.Width;
            }

            // Cursive symbols (like /) are cut-off on end of string, so we add 3 points =)
            left += 3;
            // Underline is drawn here as a line along the bottom pixel row, because FontCache
            // creates fonts without the underline style.
            if ((textPart.FontInfo.FontStyle & FontStyle.Underline) != 0)
            {
              using (Pen fgPen = new Pen(fgBrush))
              {
                paintEventArgs.Graphics.DrawLine(
                  fgPen, partStart, top + markedLine.Height - 1, left,
                  top + markedLine.Height - 1);
              }
            }
          }
        }

        top += markedLine.Height;
      }
    }

    private Color GetColor(string colorName)
    {
      if (!colorName.StartsWith("@"))
      {
        return Color.FromName(colorName);
      }

      if (colorName.Length > 1)
      {
        return myColorScheme.GetColor(colorName.Substring(1));
      }

      return Color.Black;
    }

    private TextPart GetAnchorPart(Point point)
    {
      TextPart anchorPart = null;
      // A point of (0,0) equals Point.Empty and yields null; any other point is shifted by the
      // last clip origin before hit-testing.
      if (point != Point.Empty && myMarkup != null)
      {
        TextMarkup.MarkedPart markedPart = myMarkup.FindPartAt(point - new Size(myClipOffset));
        if (markedPart != null)
        {
          if (markedPart.TextPart.Anchor != null)
          {
            anchorPart = markedPart.TextPart;
          }
        }
      }

      return anchorPart;
    }

    public int CalculateHeight(Graphics graphics, int width)
    {
      // Int32.MaxValue height makes the layout depend on width only. The markup built here
      // replaces the cached one, so a later Paint with another size rebuilds it.
      BuildMarkup(new Size(width, Int32.MaxValue), graphics);

      if (myMarkup == null)
      {
        return 0;
      }

      return (int) myMarkup.Height;
    }

    public void NotifyMouseMove(MouseEventArgs mouseEventArgs)
    {
    }

    public string GetAnchor(Point point)
    {
      TextPart textPart = GetAnchorPart(point);
      if (textPart == null)
      {
        return null;
      }

      return textPart.Anchor;
    }

    private void BuildMarkup(Size size, Graphics graphics)
    {
      if (myContent != null)
      {
        if (myMarkup == null || myMarkup.Size != size)
        {
          myMarkup = new TextMarkup(myContent, graphics, size, DefaultFont, myFontsManager);
        }
      }
    }

    private FormattedText myContent;
    private TextMarkup myMarkup;
    private Point myClipOffset;
    private IColorScheme myColorScheme = DefaultColorScheme.Instance;
    private Font myDefaultFont;
    private readonly FontsManager myFontsManager;
  }
}
