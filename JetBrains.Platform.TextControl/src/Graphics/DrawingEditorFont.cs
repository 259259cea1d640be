/*
 * Builds a System.Drawing font from FontAttributes, creates a native GDI handle for it, and
 * supplies text metrics measured against the Graphics passed in. Ascent and descent are computed
 * once in the constructor. Character sizes are measured through TextControlUtil the first time
 * each character is asked for and are cached after that. Dispose deletes the GDI handle on Windows
 * and then disposes the managed font.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using JetBrains.Interop.WinApi;
using IComponent=System.IDisposable;

namespace JetBrains.TextControl.Graphics
{
public class DrawingEditorFont : IEditorFont, IComponent
  {
    private readonly System.Drawing.Graphics myGraphics;
    private readonly Font myFont;

    // letter -> size
    private readonly Dictionary<char, Size> myCharacterSizes;
    private readonly Height myAscent;
    private readonly Height myDescent;

    public DrawingEditorFont(System.Drawing.Graphics graphics, FontAttributes attributes)
    {
      myGraphics = graphics;
      myFont = new Font(attributes.FontFamily, attributes.Size, attributes.Style, attributes.Unit);
      // Hfont is a native GDI handle created from the font. Dispose releases it along with the
      // managed font.
      Hfont = myFont.ToHfont();
      // 256 only presets the capacity; nothing in this class removes entries, so the cache keeps
      // every character it has measured.
      myCharacterSizes = new Dictionary<char, Size>(256);
      myAscent = CalculateAscent();
      myDescent = CalculateDescent();
    }

    public void Dispose()
    {
      // Mono gives the managed font's own handle, which goes with the font; only Windows has a
      // GDI object to delete.
      if (Hfont != IntPtr.Zero && Environment.OSVersion.Platform == PlatformID.Win32NT)
        Win32Declarations.DeleteObject(Hfont);
      // Zeroing the handle makes a second Dispose skip DeleteObject.
      Hfont = IntPtr.Zero;
      myFont.Dispose();
    }

    public Size GetCharacterSize(char c)
    {
      // A failed measurement comes back from TextControlUtil as Size.EMPTY and is cached like any
      // other size.
      if (!myCharacterSizes.ContainsKey(c))
      {
        Size size = TextControlUtil.ObtainCharacterSize(myFont, myGraphics, c);
        myCharacterSizes[c] = size;
        return size;
      }
      return myCharacterSizes[c];
    }

    public IntPtr Hfont { get; set; }

    public Width GetCharacterWidth(char c)
    {
      return GetCharacterSize(c).Width;
    }

    public Height GetAscent()
    {
      return myAscent;
    }

    private Height CalculateAscent()
    {
      FontFamily family = myFont.FontFamily;
      FontStyle style = myFont.Style;
      int lineSpacing = family.GetCellAscent(style);
      // Scales the family's cell ascent from design units to pixels by the font's line height over
      // its em height. All operands are ints, so the result is truncated before it becomes a
      // float: cell ascent 1854, line height 15 and em 2048 give 27810 / 2048 = 13.
      return new Height(lineSpacing*myFont.Height/family.GetEmHeight(style));
    }

    public Height GetDescent()
    {
      return myDescent;
    }

    private Height CalculateDescent()
    {
      FontFamily family = myFont.FontFamily;
      FontStyle style = myFont.Style;
      int lineSpacing = family.GetCellDescent(style);
      int emHeight = family.GetEmHeight(style);
      // Uses the same integer scaling as the ascent, so the pixel descent is truncated in the same
      // way.
      return new Height(lineSpacing*myFont.Height/emHeight);
    }

    public Font Font
    {
      get { return myFont; }
    }
  }
}
