using JetBrains.TextControl.Graphics;

namespace JetBrains.TextControl
{
  /// <summary>
  /// Instance of this class is used to return text area occupied by a text run.
  /// Allows to tweak text area parameters at bit.
  /// </summary>
  public abstract class EmbeddedObjectAnchor
  {
    /// <summary>
    /// Passed through as given; nothing in these classes reads it.
    /// </summary>
    private readonly bool myFillLine;

    protected internal EmbeddedObjectAnchor(bool fillLine)
    {
      myFillLine = fillLine;
    }

    public bool FillLine
    {
      get { return myFillLine; }
    }
  }


  /// <summary>
  /// Text area has computed bottom and specified height. I.e. zone starts above that bottom.
  /// </summary>
  public sealed class EmbeddedObjectAnchorTop : EmbeddedObjectAnchor
  {
    private readonly Height myHeight;

    public EmbeddedObjectAnchorTop(Height height, bool fillLine)
      : base(fillLine)
    {
      myHeight = height;
    }

    public Height Height
    {
      get { return myHeight; }
    }
  }


  /// <summary>
  /// Text area has computed top and specified height. I.e. zone goes below that top.
  /// </summary>
  public sealed class EmbeddedObjectAnchorBottom : EmbeddedObjectAnchor
  {
    private readonly Height myHeight;

    public EmbeddedObjectAnchorBottom(Height height, bool fillLine)
      : base(fillLine)
    {
      myHeight = height;
    }

    public Height Height
    {
      get { return myHeight; }
    }
  }


  /// <summary>
  /// Text area is anchored by baseline. I.e. has specified ascent and descent.
  /// </summary>
  public sealed class EmbeddedObjectAnchorBaseline : EmbeddedObjectAnchor
  {
    private readonly Height myAscent;
    private readonly Height myDescent;

    public EmbeddedObjectAnchorBaseline(Height ascent, Height descent, bool fillLine)
      : base(fillLine)
    {
      myAscent = ascent;
      myDescent = descent;
    }

    public Height Ascent
    {
      get { return myAscent; }
    }

    public Height Descent
    {
      get { return myDescent; }
    }
  }
}
