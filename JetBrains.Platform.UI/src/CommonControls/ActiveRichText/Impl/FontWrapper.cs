/*
 * Pairs a Font with a Graphics and memoizes the measured size of each character, which
 * MarkupBuilder uses for layout and ActiveText.Paint uses for drawing positions. Dispose disposes
 * the wrapped font.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace JetBrains.CommonControls.ActiveRichText.Impl
{
  internal class FontWrapper : IDisposable
  {
    private readonly Dictionary<char, SizeF> mySizesCache = new Dictionary<char, SizeF>();
    private readonly Graphics myGraphics;
    private readonly Font myFont;

    public Font Font
    {
      get { return myFont; }
    }

    public FontWrapper(Font font, Graphics graphics)
    {
      if (font == null)
      {
        throw new ArgumentNullException("font");
      }
      if (graphics == null)
      {
        throw new ArgumentNullException("graphics");
      }

      myGraphics = graphics;
      myFont = font;
    }

    public SizeF GetCharacterSize(char c)
    {
      SizeF sizeF;
      if (mySizesCache.TryGetValue(c, out sizeF))
      {
        return sizeF;
      }

      // MeasureTrailingSpaces keeps a lone space inside the measured range, so spaces get their
      // real width instead of collapsing.
      StringFormat format = new StringFormat(StringFormatFlags.MeasureTrailingSpaces);
      format.SetMeasurableCharacterRanges(new[] {new CharacterRange(0, 1)});
      Region[] regions = myGraphics.MeasureCharacterRanges(
        new string(c, 1), myFont, new RectangleF(0, 0, Single.MaxValue, Single.MaxValue), format);
      // Only one character range is requested, so exactly one region comes back.
      sizeF = regions[0].GetBounds(myGraphics).Size;

      // hack: reserve additional space for underline (so the resulting width of string will be reasonable)
      if (myFont.Underline)
      {
        sizeF = new SizeF(sizeF.Width, sizeF.Height + 1);
      }

      mySizesCache[c] = sizeF;
      return sizeF;
    }

    public void Dispose()
    {
      myFont.Dispose();
    }
  }
}
