/*
 * Draws a one-line caption inside a rectangle, either horizontally or turned to run vertically,
 * and keeps a desired size that fits the full text. Setting Font, IsHorizontal or Text remeasures
 * the text through the parent control's window. DesiredSizeChanged is raised only when the size
 * actually differs. Draw shortens the text with an ellipsis to fit the available length, centres
 * it across the other axis, and paints it greyed when the parent is disabled. CaptionUtil also
 * finds the shortest run of underscores wider than a given width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JetBrains.CommonControls
{
  public class CaptionText
  {
    protected bool myIsHorizontal = true;
    private string myText = "";
    public Font Font
    {
      get { return myFont; }
      set
      {
        myFont = value;
        CalculateDesiredSize();
      }
    }

    public bool IsHorizontal
    {
      get { return myIsHorizontal; }
      set
      {
        myIsHorizontal = value;
        CalculateDesiredSize();
      }
    }

    public string Text
    {
      get { return myText; }
      set
      {
        myText = value;
        CalculateDesiredSize();
      }
    }

    private Control myParentControl;

    public Color ForeColor
    {
      get { return myForeColor; }
      set { myForeColor = value; }
    }

    public Point Location
    {
      get { return myRectangle.Location; }
      set { myRectangle.Location = value; }
    }

    public Size Size
    {
      get { return myRectangle.Size; }
      set { myRectangle.Size = value; }
    }

    public Rectangle Rectangle
    {
      get { return myRectangle; }
      set { myRectangle = value; }
    }

    private Rectangle myRectangle = new Rectangle(0, 0, 0, 0);
    private Font myFont;
    private Color myForeColor;
    /// <summary>
    /// The parent and font are stored before Text is assigned, because the Text setter measures
    /// through the parent's handle with that font. myIsHorizontal is written to the field directly,
    /// so only one measurement happens.
    /// </summary>
    public CaptionText(string text, Control Parent, bool isHorizontal)
    {
      myParentControl = Parent;
      myIsHorizontal = isHorizontal;
      myFont = Parent.Font;
      ForeColor = Parent.ForeColor;
      Text = text;
    }
    public void Draw(Graphics g)
    {
      if (Text != null && Text != "")
      {
        var sf = new StringFormat(IsHorizontal ? 0 : StringFormatFlags.DirectionVertical);

        sf.Alignment = StringAlignment.Near;
        sf.LineAlignment = StringAlignment.Center;
        RectangleF newRect;
        var s = Text;
        if (IsHorizontal)
        {
          newRect = new RectangleF(myRectangle.Left, myRectangle.Top, myRectangle.Width, myRectangle.Height);
          s = CaptionUtil.CalculateString(s, g, Font, (int) newRect.Width);
          Size rect = CaptionUtil.GetStringRect(s, g, Font);
          float centerHint = (newRect.Height - rect.Height)/2;
          newRect = new RectangleF(newRect.Left, myRectangle.Top + centerHint, newRect.Width, rect.Height);
        }
        else
        {
          // For vertical text the rectangle's width and height are swapped, so truncation is
          // measured against the rectangle's height. The measured line height then becomes the
          // horizontal extent, offset to centre it across the rectangle's width.
          newRect = new RectangleF(myRectangle.Top, myRectangle.Left, myRectangle.Height, myRectangle.Width);
          s = CaptionUtil.CalculateString(s, g, Font, (int) newRect.Width);
          Size rect = CaptionUtil.GetStringRect(s, g, Font);
          float centerHint = (newRect.Height - rect.Height)/2;
          newRect = new RectangleF(myRectangle.Left + centerHint - 2, myRectangle.Top, rect.Height, newRect.Width);
        }
        if (myParentControl.Enabled)
        {
          using (var b = new SolidBrush(ForeColor))
            g.DrawString(s, Font, b, newRect, sf);
        }
        else
          ControlPaint.DrawStringDisabled(g, s, Font, ForeColor, newRect, sf);
      }
    }
    public Size CalculateDesiredSize()
    {
      using (Graphics g = Graphics.FromHwnd(myParentControl.Handle))
      {
        Size rect = CaptionUtil.GetStringRect(Text, g, Font);
        // Vertical text uses the measured height as its width and the measured width as its
        // height. Assigning DesiredSize raises DesiredSizeChanged only when the value differs from
        // the previous one.
        return DesiredSize = IsHorizontal ? rect : new Size(rect.Height, rect.Width);
      }
    }


    public event EventHandler DesiredSizeChanged;

    public Size DesiredSize
    {
      get { return myDesiredSize; }
      set
      {
        if (myDesiredSize != value)
        {
          myDesiredSize = value;
          if (DesiredSizeChanged != null)
            DesiredSizeChanged(this, EventArgs.Empty);
        }
      }
    }

    private Size myDesiredSize = new Size(0, 0);
  }

  public static class CaptionUtil
  {
    private static int Ceiling(double d)
    {
      return (int) Math.Ceiling(d);
    }

    public static Size GetStringRect(string s, Graphics g, Font f)
    {
      SizeF sizeF = g.MeasureString(s, f);
      return new Size(Ceiling(sizeF.Width), Ceiling(sizeF.Height));
    }

    /// <summary>
    /// Appends an ellipsis, then deletes the original characters from the last one backwards until
    /// the text fits. For example, if only three characters plus the ellipsis fit, "Hello" becomes
    /// "Hell…" and then "Hel…". If even the lone ellipsis is too wide, it is removed as well and
    /// the result is empty.
    /// </summary>
    public static string CalculateString(string s, Graphics g, Font f, int maxWidth)
    {
      Size sizeF = GetStringRect(s, g, f);
      float w = sizeF.Width;
      if (w > maxWidth)
      {
        int index = s.Length - 1;
        s += "…";
        while (s != "" && w > maxWidth)
        {
          s = s.Remove(index, 1);
          w = GetStringRect(s, g, f).Width;
          index = Math.Max(index - 1, 0);
        }
      }
      return s;
    }

    /// <summary>
    /// Returns the shortest run of underscores wider than width. Doubling finds an upper bound,
    /// then a binary search keeps left as a count that fits and right as one that is too wide. With
    /// 7px per underscore and width 20, doubling stops at 4 (28px), the search tries 3 (21px), and
    /// three underscores are returned.
    /// </summary>
    public static string CalculateSpaces(int width, Graphics g, Font f)
    {
      int step = 1;
      while (true)
      {
        string stats = new string('_', step);
        Size formatSize = GetStringRect(stats, g, f);
        if (formatSize.Width > width)
          break;
        step *= 2;
      }
      int left = step/2;
      int right = step;
      while (right - left > 1)
      {
        step = left + (right - left)/2;
        string stats = new string('_', step);
        Size formatSize = GetStringRect(stats, g, f);
        if (formatSize.Width > width)
          right = step;
        else
          left = step;
      }
      return new string('_', right);
    }
  }
}
