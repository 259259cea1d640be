namespace JetBrains.TextControl.Coords.PositionKinds
{
  using System;

  using JetBrains.Annotations;
  using JetBrains.DocumentModel;
  using JetBrains.TextControl.Graphics;

  /// <summary>
  /// A position whose place in the text (document offset and line/column, text control
  /// line/column) was taken when it was frozen: it keeps that place when the view or the document
  /// changes afterwards. Canvas and screen cells are worked out from it when asked, as they move
  /// with scrolling.
  /// </summary>
  internal sealed class TextControlPosRetained : ITextControlPos, IEquatable<ITextControlPos>
  {
    [NotNull]
    private readonly ITextControl myTextControl;
    private readonly DocumentCoords myDocLineColumn;
    private readonly DocOffsetAndVirtual myDocOffsetAndVirtual;
    private readonly TextControlLineColumn myTextControlLineColumn;

    private TextControlPosRetained([NotNull] ITextControl textControl, DocumentCoords docLineColumn, DocOffsetAndVirtual docOffsetAndVirtual, TextControlLineColumn textControlLineColumn)
    {
      myTextControl = textControl;
      myDocLineColumn = docLineColumn;
      myDocOffsetAndVirtual = docOffsetAndVirtual;
      myTextControlLineColumn = textControlLineColumn;
    }

    /// <summary>
    /// Takes the place of the position in the text now. A retained position is returned as it is.
    /// </summary>
    [NotNull]
    public static ITextControlPos Freeze([NotNull] ITextControlPos pos)
    {
      if (pos == null)
        throw new ArgumentNullException("pos");
      if (pos is TextControlPosRetained)
        return pos;
      return new TextControlPosRetained(pos.TextControl, pos.ToDocLineColumn(), pos.ToDocOffsetAndVirtual(), pos.ToTextControlLineColumn());
    }

    /// <summary>
    /// The start of the text: all coordinates zero.
    /// </summary>
    [NotNull]
    public static ITextControlPos CreateEmpty([NotNull] ITextControl textControl)
    {
      if (textControl == null)
        throw new ArgumentNullException("textControl");
      return new TextControlPosRetained(textControl, default(DocumentCoords), default(DocOffsetAndVirtual), default(TextControlLineColumn));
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
      return myTextControl.Coords.FromTextControlLineColumn(myTextControlLineColumn).ToCanvas();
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
      return myTextControl.Coords.FromTextControlLineColumn(myTextControlLineColumn).ToScreen();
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
