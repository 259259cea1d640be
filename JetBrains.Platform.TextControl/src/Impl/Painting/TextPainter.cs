/*
 * Draws text in runs that share font, colour and tab-ness. GoToOffset records an offset and builds
 * pending Attrs from the markup's attributes and the character at that offset, returning whether
 * they equal the current Attrs; with updateCurrent the pending values become current at once.
 * DoPaint draws from the current offset to the pending offset with the current font and brush,
 * then promotes offset and Attrs. Because the tab flag is part of Attrs, moving onto or off a tab
 * breaks a run even when font and colour match.
 */
using System;
using System.Drawing;
using JetBrains.TextControl.Graphics;

namespace JetBrains.TextControl.Impl.Painting
{
  internal class TextPainter : ILinePainter
  {
    private readonly TextControlImpl myTextControl;
    private int myNewOffset;
    private Attrs myNewAttrs;
    private int myCurrentOffset;
    private Attrs myCurrentAttrs;

    public TextPainter(TextControlImpl textControl)
    {
      myTextControl = textControl;
    }

    public bool ShouldExtendBeyondEOL
    {
      get { return false; }
    }

    public bool NeedExactColumns
    {
      get { return true; }
    }

    public void PaintInvisibleEOL(IRow row, Rect bounds, IEditorPainter painter)
    {
    }

    public bool GoToOffset(TextControlMarkup markup, int offset, bool updateCurrent)
    {
      myNewOffset = offset;
      // The character at offset sets the tab flag, so offset has to index the document buffer.
      myNewAttrs = new Attrs(markup.GetAttributesForOffset(offset), myTextControl.Document.Buffer[offset]);
      if (updateCurrent)
      {
        // True means the attributes match, so no run boundary falls at this offset.
        bool result = myCurrentAttrs == myNewAttrs;
        myCurrentAttrs = myNewAttrs;
        myCurrentOffset = offset;
        return result;
      }

      return myCurrentAttrs == myNewAttrs;
    }

    public void DoPaint(IEditorPainter painter, Y yRow, Y baselineRow, X currentLeft, X x, Height rowHeight)
    {
      // Runs of tabs are not drawn as characters; the offsets still advance below.
      if (!myCurrentAttrs.IsTabChar)
      {
        painter.PutChars(
          currentLeft,
          baselineRow,
          painter.Graphics.GetEditorFont(myCurrentAttrs.FontAttributes),
          painter.Graphics.GetBrush(myCurrentAttrs.Color),
          myTextControl.Document.GetText().ToCharArray(),
          myCurrentOffset,
          myNewOffset
          );
      }

      myCurrentAttrs = myNewAttrs;
      myCurrentOffset = myNewOffset;
    }


    private struct Attrs : IEquatable<Attrs>
    {
      private readonly Color myColor;
      private readonly FontAttributes myFontAttributes;
      private readonly bool myIsTabChar;

      public Attrs(TextAttributes attributes, char c)
      {
        myFontAttributes = attributes.FontAttributes;
        myColor = attributes.Color;
        myIsTabChar = c == '\t';
      }

      public FontAttributes FontAttributes
      {
        get { return myFontAttributes; }
      }

      public Color Color
      {
        get { return myColor; }
      }

      public bool IsTabChar
      {
        get { return myIsTabChar; }
      }

      public static bool operator ==(Attrs left, Attrs right)
      {
        // All three fields must match, so a tab and a plain character with the same font and
        // colour compare unequal.
        return left.myFontAttributes == right.myFontAttributes && left.myColor == right.myColor && left.myIsTabChar == right.myIsTabChar;
      }

      public static bool operator !=(Attrs left, Attrs right)
      {
        return !(left == right);
      }

      #region Equality members

      public bool Equals(Attrs obj)
      {
        return obj.myFontAttributes.Equals(myFontAttributes) && obj.myColor.Equals(myColor) && obj.myIsTabChar.Equals(myIsTabChar);
      }

      public override bool Equals(object obj)
      {
        if (!(obj is Attrs))
          return false;
        return Equals((Attrs) obj);
      }

      public override int GetHashCode()
      {
        // Combines the three field hashes with the multiplier 397; values equal under Equals hash
        // alike.
        int result = myFontAttributes.GetHashCode();
        result = (result*397) ^ myColor.GetHashCode();
        result = (result*397) ^ myIsTabChar.GetHashCode();
        return result;
      }

      #endregion
    }
  }
}
