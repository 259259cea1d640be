/*
 * Holds the layout of a FormattedText for one Size. The constructor creates a FontCache on the
 * given Graphics and runs MarkupBuilder, keeping its lines. ActiveText compares Size to decide
 * when to rebuild, sums line heights through Height, and hit-tests with FindPartAt. FindPartAt
 * coordinates start at the top-left of the laid-out text.
 */
using System;
using System.Drawing;
using JetBrains.UI.CommonControls.Fonts;

namespace JetBrains.CommonControls.ActiveRichText.Impl
{
  internal class TextMarkup
  {
    public FormattedText FormattedText
    {
      get { return myFormattedText; }
    }

    public FontCache Cache
    {
      get { return myCache; }
    }

    public MarkedLine[] Lines
    {
      get { return myLines; }
    }

    public Size Size
    {
      get { return mySize; }
    }

    public float Height
    {
      get
      {
        float result = 0;
        foreach (MarkedLine markedLine in myLines)
        {
          result += markedLine.Height;
        }

        return result;
      }
    }

    public TextMarkup(FormattedText formattedText, Graphics graphics, Size size, Font defaultFont, FontsManager fontsManager)
    {
      if (formattedText == null)
      {
        throw new ArgumentNullException("formattedText");
      }
      if (graphics == null)
      {
        throw new ArgumentNullException("graphics");
      }

      myFormattedText = formattedText;
      mySize = size;
      myCache = new FontCache(graphics, defaultFont, fontsManager);

      MarkupBuilder markupBuilder = new MarkupBuilder(formattedText, myCache, size);
      myLines = markupBuilder.Lines;
    }

    public MarkedPart FindPartAt(Point point)
    {
      // Lines are walked until the running bottom reaches point.Y. With heights 15 and 15, Y=20
      // picks the second line and Y=15 picks the first, since a shared edge belongs to the upper
      // line. Y=40 lies past the bottom of 30 and returns null, as does any Y of 0 or less.
      float top = 0;
      int i = 0;
      while (point.Y > top && (i < myLines.Length))
      {
        top += myLines[i++].Height;
      }

      if (i > myLines.Length || i == 0 || point.Y > top)
      {
        return null;
      }

      MarkedLine markedLine = myLines[i - 1];

      // Parts are searched the same way by width, so points right of the last part or at X of 0 or
      // less give null.
      float left = 0;
      i = 0;
      while (point.X > left && i < markedLine.Parts.Length)
      {
        left += markedLine.Parts[i++].Width;
      }

      if (i > markedLine.Parts.Length || i == 0 || point.X > left)
      {
        return null;
      }

      return markedLine.Parts[i - 1];
    }

    #region Nested class: MarkedLine
    /// <summary>
    /// Height comes from MarkupBuilder as the tallest character measured while the line was being
    /// filled.
    /// </summary>
    public class MarkedLine
    {
      private readonly MarkedPart[] myParts;
      private readonly float myHeight;

      public MarkedPart[] Parts
      {
        get { return myParts; }
      }

      public float Height
      {
        get { return myHeight; }
      }

      public MarkedLine(MarkedPart[] parts, float height)
      {
        myParts = parts;
        myHeight = height;
      }
    }
    #endregion

    #region Nested class: MarkedPart
    public class MarkedPart
    {
      private readonly TextPart myTextPart;
      private readonly float myWidth;
      private readonly FontWrapper myFont;
      private readonly string myText;

      public string Text
      {
        get { return myText; }
      }

      public TextPart TextPart
      {
        get { return myTextPart; }
      }

      public float Width
      {
        get { return myWidth; }
      }

      public FontWrapper Font
      {
        get { return myFont; }
      }

      public MarkedPart(TextPart textPart, float width, FontWrapper font, string text)
      {
        myTextPart = textPart;
        myWidth = width;
        myFont = font;
        myText = text;
      }
    }
    #endregion

    private readonly FormattedText myFormattedText;
    private readonly Size mySize;
    private readonly FontCache myCache;
    private readonly MarkedLine[] myLines;
  }
}
