namespace JetBrains.TextControl.Coords.PositionKinds
{
  using System;

  using JetBrains.Annotations;
  using JetBrains.DocumentModel;
  using JetBrains.TextControl.Graphics;

  /// <summary>
  /// A position whose conversions were all taken when it was frozen: it keeps its values when the
  /// view or the document changes afterwards, and its conversions cannot fail.
  /// </summary>
  internal sealed class TextControlPosRetained : ITextControlPos, IEquatable<ITextControlPos>
  {
    [NotNull]
    private readonly ITextControl myTextControl;
    private readonly Rect myCanvas;
    private readonly DocumentCoords myDocLineColumn;
    private readonly DocOffsetAndVirtual myDocOffsetAndVirtual;
    private readonly System.Drawing.Rectangle myScreen;
    private readonly TextControlLineColumn myTextControlLineColumn;

    private TextControlPosRetained([NotNull] ITextControl textControl, Rect canvas, DocumentCoords docLineColumn, DocOffsetAndVirtual docOffsetAndVirtual, System.Drawing.Rectangle screen, TextControlLineColumn textControlLineColumn)
    {
      myTextControl = textControl;
      myCanvas = canvas;
      myDocLineColumn = docLineColumn;
      myDocOffsetAndVirtual = docOffsetAndVirtual;
      myScreen = screen;
      myTextControlLineColumn = textControlLineColumn;
    }

    /// <summary>
    /// Takes all conversions of the position now. A retained position is returned as it is.
    /// </summary>
    [NotNull]
    public static ITextControlPos Freeze([NotNull] ITextControlPos pos)
    {
      if (pos == null)
        throw new ArgumentNullException("pos");
      if (pos is TextControlPosRetained)
        return pos;
      return new TextControlPosRetained(pos.TextControl, pos.ToCanvas(), pos.ToDocLineColumn(), pos.ToDocOffsetAndVirtual(), pos.ToScreen(), pos.ToTextControlLineColumn());
    }

    /// <summary>
    /// The start of the text: all coordinates zero, a one-by-one cell at the origin.
    /// </summary>
    [NotNull]
    public static ITextControlPos CreateEmpty([NotNull] ITextControl textControl)
    {
      if (textControl == null)
        throw new ArgumentNullException("textControl");
      return new TextControlPosRetained(textControl, new Rect(new PointEx(), new Size(new Width(1), new Height(1))), default(DocumentCoords), default(DocOffsetAndVirtual), new System.Drawing.Rectangle(new System.Drawing.Point(), new System.Drawing.Size(1, 1)), default(TextControlLineColumn));
    }

    public override bool Equals([CanBeNull] object obj)
    {
      return Equals(obj as ITextControlPos);
    }

    public override int GetHashCode()
    {
      return myDocOffsetAndVirtual.GetHashCode();
    }

    public override string ToString()
    {
      return string.Format("Retained: {0}, {1}", myDocOffsetAndVirtual, myTextControlLineColumn);
    }

    #region ITextControlPos Members

    Rect ITextControlPos.ToCanvas()
    {
      return myCanvas;
    }

    DocumentCoords ITextControlPos.ToDocLineColumn()
    {
      return myDocLineColumn;
    }

    int ITextControlPos.ToDocOffset()
    {
      return myDocOffsetAndVirtual.Offset;
    }

    DocOffsetAndVirtual ITextControlPos.ToDocOffsetAndVirtual()
    {
      return myDocOffsetAndVirtual;
    }

    ITextControlPos ITextControlPos.ToRetainedPos()
    {
      return this;
    }

    System.Drawing.Rectangle ITextControlPos.ToScreen()
    {
      return myScreen;
    }

    TextControlLineColumn ITextControlPos.ToTextControlLineColumn()
    {
      return myTextControlLineColumn;
    }

    ITextControl ITextControlPos.TextControl
    {
      get { return myTextControl; }
    }

    #endregion

    #region IEquatable<ITextControlPos> Members

    /// <summary>
    /// Equal to another retained position of the same text control at the same place in the text
    /// (document offset with virtual spaces, and text control line/column).
    /// </summary>
    public bool Equals([CanBeNull] ITextControlPos iother)
    {
      var other = iother as TextControlPosRetained;
      if (ReferenceEquals(null, other))
        return false;
      return ReferenceEquals(this, other) ||
             (other.myTextControl == myTextControl && other.myDocOffsetAndVirtual == myDocOffsetAndVirtual && other.myTextControlLineColumn.Equals(myTextControlLineColumn));
    }

    #endregion
  }
}
