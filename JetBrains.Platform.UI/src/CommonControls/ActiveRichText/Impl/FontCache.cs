/*
 * Creates and caches System.Drawing fonts per FontInfo, each wrapped in a FontWrapper that
 * measures with the Graphics given at construction. GetFont returns the same wrapper for a
 * repeated FontInfo, so callers share wrappers and should leave disposal to Dispose, which
 * releases every cached font at once. Names starting with @ select a predefined FontsManager font
 * instead of a family name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using JetBrains.UI.CommonControls.Fonts;

namespace JetBrains.CommonControls.ActiveRichText.Impl
{
  internal class FontCache : IDisposable
  {
    private readonly Dictionary<FontInfo, FontWrapper> myFonts = new Dictionary<FontInfo, FontWrapper>();

    private readonly Graphics myGraphics;
    private readonly Font myDefaultFont;
    private readonly FontsManager myFontsManager;

    public FontCache(Graphics graphics, FontsManager fontsManager) : this(graphics, null, fontsManager)
    {
    }

    public FontCache(Graphics graphics, Font defaultFont, FontsManager fontsManager)
    {
      if (graphics == null)
      {
        throw new ArgumentNullException("graphics");
      }
      myGraphics = graphics;
      myDefaultFont = defaultFont;

      myFontsManager = fontsManager;
    }

    public FontWrapper GetFont(FontInfo fontInfo)
    {
      if (fontInfo == null)
      {
        throw new ArgumentNullException("fontInfo");
      }

      FontWrapper font;
      if (myFonts.TryGetValue(fontInfo, out font))
      {
        return font;
      }

      Font createdFont = CreateFont(fontInfo);
      font = new FontWrapper(createdFont, myGraphics);
      myFonts.Add(fontInfo, font);
      return font;
    }

    private Font CreateFont(FontInfo fontInfo)
    {
      string fontName = fontInfo.FontName;
      // Underline is removed because ActiveText.Paint draws it as a separate line; strikeout and
      // the other styles stay on the font.
      FontStyle fontStyle = fontInfo.FontStyle & ~(FontStyle.Underline);

      if (!fontName.StartsWith("@"))
      {
        float fontSize = fontInfo.FontSize;
        return new Font(fontName, fontSize, fontStyle, GraphicsUnit.Point);
      }

      // For predefined names FontInfo.FontSize is ignored, so the -1 size that XMLFormatter pairs
      // with "@default" never reaches a Font constructor. "@default" prefers the font passed to
      // the constructor and otherwise uses the menu font.
      Font font;
      switch (fontName)
      {
        case "@dialog":
          font = myFontsManager.DialogFont.Value;
          break;

        case "@list":
          font = myFontsManager.ListFont.Value;
          break;

        case "@editor":
          font = myFontsManager.DefaultCodeFont.Value;
          break;

        case "@tip":
          font = myFontsManager.TipFont.Value;
          break;

        case "@default":
          font = myDefaultFont ?? myFontsManager.MenuFont.Value;
          break;

        default:
          throw new InvalidOperationException(String.Format("Predefined font name {0} is unknown", fontName));
      }

      // A new Font is built from the predefined one, so disposing it in Dispose leaves the
      // FontsManager font intact.
      return new Font(font, fontStyle);
    }

    public void Dispose()
    {
      foreach (FontWrapper fontWrapper in myFonts.Values)
      {
        fontWrapper.Dispose();
      }
    }
  }
}
