namespace JetBrains.TextControl.Graphics
{
  /// <summary>
  /// <b>CharacterBox</b> defines the bounding box of a character.<p>
  /// 
  /// The Bounding Box is the area surrounding the character.<p>
  /// 
  /// The Character Cell is the area each character will be drawn into. This
  /// relationship is show in the following diagram (<i>+Y is drawn up
  /// the page, while the +X axis is to the right</i>):<p>
  /// 
  /// <pre>
  /// ///////////////////////////////// Ascent (+y)
  /// // || GLYPH ||
  /// // ||// * //||
  /// // || GLYPH //||
  /// // ||// * //||
  /// // || GLYPH ||
  /// // ||// * //||
  /// // || GLYPH ||
  /// // ||///////////////////// Character Cell
  /// // ||// * // Bounding Box
  /// // _\/ * //
  /// // \\ * //
  /// // \\ * //
  /// // \\ * //
  /// // * //
  /// // * //
  /// // * //
  /// BaseLine ////////////////////////////////////////////////////////////////(0)
  /// // * Descent (-y)
  /// // * Width (+x)//
  /// ///////////////////////////////////////</pre><p>
  /// 
  /// Notice:<p>
  /// <li> Descent is a negative value, since it proceeds down the page.</li>
  /// <li> Width is the width of the character cell, while bounding box can
  /// be smaller.</li>
  /// </summary>
  public struct CharacterBox
  {
    /// <summary>
    /// Descent is negative because it lies below the baseline; the fields are public, so callers
    /// can change them directly even though the properties are read-only.
    /// </summary>
    public Height myAscent;
    public Height myDescent;
    public Width myWidth;

    /// <summary>
    /// The arguments are stored as given; nothing checks the sign of descent or the size of width.
    /// </summary>
    public CharacterBox(Height ascent, Height descent, Width width)
    {
      myAscent = ascent;
      myDescent = descent;
      myWidth = width;
    }

    /// <summary>
    /// <p> Returns the Ascent of the Character Cell.
    /// <p>
    /// </summary>
    /// <returns>Ascent value as defined in the description above.</returns>
    public Height Ascent
    {
      get { return myAscent; }
    }

    /// <summary>
    /// <p>Returns the Descent of the Character Cell.
    /// <p>
    /// </summary>
    /// <returns>Descent value as defined in the description above.</returns>
    public Height Descent
    {
      get { return myDescent; }
    }

    /// <summary>
    /// <p>Returns the Width of the Character Cell.
    /// <p>
    /// </summary>
    /// <returns>Width value as defined in the description above.</returns>
    public Width Width
    {
      get { return myWidth; }
    }
  }
}
