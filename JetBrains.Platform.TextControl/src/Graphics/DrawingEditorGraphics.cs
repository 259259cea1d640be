/*
 * Caches drawing resources for one Graphics. Brushes and pens are keyed by color, fonts by
 * FontAttributes and one-character strings by char; each is created on first request and reused
 * after that. Fonts are measured against the Graphics given to the constructor. CreatePainter
 * draws onto whichever Graphics it is passed and sends its string lookups back here. Dispose
 * releases every cached pen, brush and font, then the internal Graphics, which this object
 * therefore owns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using IComponent=System.IDisposable;

namespace JetBrains.TextControl.Graphics
{
  public class DrawingEditorGraphics : IEditorGraphics, IComponent
  {
    private readonly System.Drawing.Graphics myInternalGraphics;
    private readonly Hashtable myBrushes; // by color
    private readonly Hashtable myPens; // by color
    private readonly FontAttributesHashTable myFonts; // by descriptor
    private readonly Color myBackColor;
    private readonly Dictionary<char, string> myStringsForChars = new Dictionary<char, string>(256);

    public DrawingEditorGraphics(System.Drawing.Graphics graphics, Color backColor)
    {
      myInternalGraphics = graphics;
      myFonts = new FontAttributesHashTable();
      myBrushes = new Hashtable();
      myPens = new Hashtable();
      myBackColor = backColor;
    }

    public Color BackColor
    {
      get { return myBackColor; }
    }

    public IEditorBrush GetBrush(Color color)
    {
      // Hashtable gives null for a missing key, which triggers creating and storing a brush. Every
      // caller asking for the same color gets this one shared instance, so only Dispose here
      // should release it.
      DrawingEditorBrush brush = (DrawingEditorBrush) myBrushes[color];
      if (brush == null)
      {
        brush = new DrawingEditorBrush(new SolidBrush(color), color);
        myBrushes[color] = brush;
      }
      return brush;
    }

    public IEditorPen GetPen(Color color)
    {
      DrawingEditorPen pen = (DrawingEditorPen) myPens[color];
      if (pen == null)
      {
        pen = new DrawingEditorPen(new Pen(color), color);
        myPens[color] = pen;
      }
      return pen;
    }

    public IEditorFont GetEditorFont(FontAttributes font)
    {
      // FontAttributesHashTable also returns null on a miss, so the same create-once pattern
      // applies to fonts.
      DrawingEditorFont editorFont = (DrawingEditorFont) myFonts[font];
      if (editorFont == null)
      {
        editorFont = new DrawingEditorFont(myInternalGraphics, font);
        myFonts[font] = editorFont;
      }
      return editorFont;
    }

 
    public IEditorPainter CreatePainter(System.Drawing.Graphics graphics, PointEx scrollingOffset)
    {
      return new DrawingEditorPainter(graphics, this, scrollingOffset);
    }

    /// <summary>
    /// Hands out one string per character so PutChar does not allocate a new string on every draw.
    /// </summary>
    internal string GetString(char c)
    {
      if (!myStringsForChars.ContainsKey(c))
      {
        string s = new string(c, 1);
        myStringsForChars[c] = s;
        return s;
      }
      return myStringsForChars[c];
    }

    public void Dispose()
    {
      foreach (DictionaryEntry entry in myPens)
        ((DrawingEditorPen)entry.Value).Dispose();
      foreach (DictionaryEntry entry in myBrushes)
        ((DrawingEditorBrush)entry.Value).Dispose();
      myFonts.DisposeValues();
      // Disposed last, after the fonts that were measured against it.
      myInternalGraphics.Dispose();
    }
  }
}
