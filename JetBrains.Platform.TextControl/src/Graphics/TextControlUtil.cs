/*
 * Measures the bounds of a single character in a font on a Graphics by asking GDI+ for the region
 * covering a one-character range. It returns Size.EMPTY and logs the arguments if GDI+ rejects
 * them with an ArgumentException.
 */
using System.Drawing;
using JetBrains.Util;

namespace JetBrains.TextControl.Graphics
{
    public static class TextControlUtil
    {
        public static Size ObtainCharacterSize(Font f, System.Drawing.Graphics g, char c)
        {
            string s = new string(c, 1);
            Region[] regions;
            // Without MeasureTrailingSpaces a lone space counts as trailing and measures as zero
            // width.
            using (StringFormat format = new StringFormat(StringFormatFlags.MeasureTrailingSpaces))
            {
                format.SetMeasurableCharacterRanges(new[] { new CharacterRange(0, 1) });
                try
                {
                    // The 1000 by 1000 layout box is large enough for one glyph to be laid out
                    // without wrapping or clipping.
                    regions = g.MeasureCharacterRanges(s, f, new RectangleF(0, 0, 1000, 1000), format);
                }
                catch (System.ArgumentException)
                {
                    Logger.LogError("str = {0}, f = {1}, format = {2}", s, f, format);
                    return Size.EMPTY;
                }
            }
            RectangleF bounds = regions[0].GetBounds(g);
            // The region is disposed once its bounds have been read.
            regions[0].Dispose();
            return new Size(bounds.Size);
        }
    }
}
