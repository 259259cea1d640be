/*
 * Splits a FormattedText into MarkedLines that fit a given width, greedily and character by
 * character, entirely during construction. myX holds the width already committed on the current
 * line, myPartWidth the width of pending text from the current TextPart, and myPartTextUntilBreak
 * the pending text up to its last break character. Each source line ends a marked line, and
 * wrapping can split one TextPart into several MarkedParts that share its font and attributes.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Text;

namespace JetBrains.CommonControls.ActiveRichText.Impl
{
  internal class MarkupBuilder
  {
    private readonly FormattedText myFormattedText;
    private readonly FontCache myCache;
    private readonly Size mySize;

    private float myX;
    private float myY;
    private StringBuilder myPartText;
    private TextPart myPart;
    private float myLineHeight;
    private float myPartWidth;
    private float myPartWidthUntilBreak;
    private StringBuilder myPartTextUntilBreak;
    private FontWrapper myFont;

    private readonly ArrayList myLines = new ArrayList();
    private readonly ArrayList myParts = new ArrayList();

    public TextMarkup.MarkedLine[] Lines
    {
      get
      {
        return (TextMarkup.MarkedLine[]) myLines.ToArray(typeof (TextMarkup.MarkedLine));
      }
    }

    public MarkupBuilder(FormattedText formattedText, FontCache cache, Size size)
    {
      if (formattedText == null)
      {
        throw new ArgumentNullException("formattedText");
      }
      if (cache == null)
      {
        throw new ArgumentNullException("cache");
      }

      myFormattedText = formattedText;
      myCache = cache;
      mySize = size;

      BuildMarkup();
    }

    private void BuildMarkup()
    {
      foreach (TextLine textLine in myFormattedText.Lines)
      {
        ClearLine();
        foreach (TextPart textPart in textLine.Parts)
        {
          ClearPart();
          myPart = textPart;

          FontInfo fontInfo = textPart.FontInfo;
          myFont = myCache.GetFont(fontInfo);

          for (int i = 0; i < textPart.Text.Length; i++)
          {
            char c = textPart.Text[i];
            SizeF size = myFont.GetCharacterSize(c);

            float charWidth = size.Width;
            float charHeight = size.Height;

            // If we can't fit more, wrap to the next line
            if ((myX + myPartWidth + charWidth) > mySize.Width)
            {
              // If we can carry part until first break point, do it
              CommitUntilBreakPoint();
              // Example with width 55 and 10-wide characters: after "foo " (break saved at 40) and
              // "b" (50), the next "a" overflows. "foo " is committed at width 40, "b" stays
              // pending, and the line is closed, so "ba" continues on the next line. With no break
              // point and no parts on the line, nothing is committed and the character is placed
              // past the width.
              if (myParts.Count > 0)
              {
                CommitLine();
              }
            }

            myPartText.Append(c, 1);
            myPartWidth += charWidth;
            myLineHeight = Math.Max(myLineHeight, charHeight);

            // The break character stays with the text before the break, so a wrapped line ends
            // with the space or punctuation.
            if (IsBreakpointChar(c))
            {
              SaveBreakState();
            }
          }

          CommitPart();
        }

        CommitLine();
      }
    }

    private static bool IsBreakpointChar(char c)
    {
      return (c == ' ' || c == '\t' || c == '.' || c == ',' || c == ';');
    }

    private void SaveBreakState()
    {
      myPartTextUntilBreak = new StringBuilder(myPartText.ToString());
      myPartWidthUntilBreak = myPartWidth;
    }

    private bool CommitUntilBreakPoint()
    {
      if (myPartTextUntilBreak != null)
      {
        TextMarkup.MarkedPart markedPart = new TextMarkup.MarkedPart(
          myPart, myPartWidthUntilBreak, myFont, myPartTextUntilBreak.ToString());

        myParts.Add(markedPart);

        myX += myPartWidthUntilBreak;

        // The pending text keeps only what follows the saved break, and its width drops by the
        // committed width, so myPartWidth stays the width of myPartText.
        myPartText = new StringBuilder(myPartText.ToString(
          myPartTextUntilBreak.Length, myPartText.Length - myPartTextUntilBreak.Length));

        myPartWidth -= myPartWidthUntilBreak;

        myPartTextUntilBreak = null;
        return true;
      }

      return false;
    }

    private void ClearLine()
    {
      myX = 0;
      myLineHeight = 0;
    }

    /// <summary>
    /// A line with no parts, such as an empty source line, is still added with height 0 and adds
    /// nothing to TextMarkup.Height.
    /// </summary>
    private void CommitLine()
    {
      TextMarkup.MarkedLine markedLine = new TextMarkup.MarkedLine(
        (TextMarkup.MarkedPart[]) myParts.ToArray(typeof (TextMarkup.MarkedPart)), myLineHeight);

      myLines.Add(markedLine);
      myParts.Clear();

      myY += myLineHeight;
      ClearLine();
    }

    private void ClearPart()
    {
      myPartText = new StringBuilder();
      myPartTextUntilBreak = null;
      myPartWidth = 0;
    }

    private bool CommitPart()
    {
      // An empty TextPart produces no MarkedPart, although its font was still fetched from the
      // cache.
      if (myPartText.Length > 0)
      {
        TextMarkup.MarkedPart markedPart = new TextMarkup.MarkedPart(
          myPart, myPartWidth, myFont, myPartText.ToString());

        myParts.Add(markedPart);
        myX += myPartWidth;

        ClearPart();
        return true;
      }

      return false;
    }
  }
}
