/*
 * Keeps a position as the visual line and column it was made from, and converts it to the other
 * kinds through the shared conversion core on each call, so the answers follow the current view.
 * Each conversion is a single core step from the stored line/column. A failed conversion is logged
 * and replaced by a 1x1 cell at the origin, a zero value or an empty retained position. Equality
 * and hashing use only the stored line/column, so a position of another kind at the same place is
 * never equal to it.
 */
namespace JetBrains.TextControl.Coords.PositionKinds
{
  using System;

  using JetBrains.Annotations;
  using JetBrains.DocumentModel;
  using JetBrains.TextControl.Graphics;
  using JetBrains.Util;

  /// <summary>
  /// A position given by text control (visual) line and column. Conversions that can fail log the error and
  /// return a default instead of throwing.
  /// </summary>
  internal sealed class TextControlPosTextControlLineColumn : ITextControlPos, IEquatable<ITextControlPos>
  {
    /// <summary>
    /// Shared with the other positions of the same text control. It supplies both the conversions
    /// and TextControl.
    /// </summary>
    private readonly TextControlCoordinateConversionCore myConv;
    private readonly TextControlLineColumn myPos;

    public TextControlPosTextControlLineColumn(TextControlCoordinateConversionCore conv, TextControlLineColumn pos)
    {
      this.myConv = conv;
      this.myPos = pos;
    }

    #region Equality

    /// <summary>
    /// Goes through the static object.Equals, which handles nulls and then calls the overridden
    /// Equals(object).
    /// </summary>
    public static bool operator ==([CanBeNull]TextControlPosTextControlLineColumn left, [CanBeNull]TextControlPosTextControlLineColumn right)
    {
      return Equals(left, right);
    }

    public static bool operator !=([CanBeNull]TextControlPosTextControlLineColumn left, [CanBeNull]TextControlPosTextControlLineColumn right)
    {
      return !Equals(left, right);
    }
    #endregion

    public override bool Equals([CanBeNull]object obj)
    {
      if (ReferenceEquals(null, obj))
      {
        return false;
      }
      if (ReferenceEquals(this, obj))
      {
        return true;
      }
      // The exact type check keeps other position kinds unequal; the cast then picks the
      // Equals(ITextControlPos) overload.
      return obj.GetType() == typeof(TextControlPosTextControlLineColumn) && Equals((TextControlPosTextControlLineColumn)obj);
    }

    public override int GetHashCode()
    {
      // Agrees with Equals, which also looks only at myPos.
      return this.myPos.GetHashCode();
    }

    public override string ToString()
    {
      return string.Format("TextControlLineColumn: {0}", this.myPos);
    }

    #region ITextControlPos Members

    Rect ITextControlPos.ToCanvas()
    {
      try
      {
        // Unlike the document offset kind, no document step comes first: the stored line/column
        // goes straight to the canvas.
        return this.myConv.TextControlLineColumn_To_Canvas(this.myPos);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return new Rect(new PointEx(), new Size(new Width(1), new Height(1)));
      }
    }

    DocumentCoords ITextControlPos.ToDocLineColumn()
    {
      try
      {
        return this.myConv.TextControlLineColumn_To_DocLineColumn(this.myPos);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return default(DocumentCoords);
      }
    }

    int ITextControlPos.ToDocOffset()
    {
      try
      {
        return this.myConv.TextControlLineColumn_To_DocOffset(this.myPos).Offset;
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return default(int);
      }
    }

    DocOffsetAndVirtual ITextControlPos.ToDocOffsetAndVirtual()
    {
      try
      {
        return this.myConv.TextControlLineColumn_To_DocOffset(this.myPos);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return default(DocOffsetAndVirtual);
      }
    }

    ITextControlPos ITextControlPos.ToRetainedPos()
    {
      try
      {
        // Freeze reads every kind of coordinate from this position now. Those reads already fall
        // back on failure, so this catch covers only Freeze itself throwing, which then gives the
        // all-zero retained position.
        return TextControlPosRetained.Freeze(this);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return TextControlPosRetained.CreateEmpty(this.myConv.TextControl);
      }
    }

    System.Drawing.Rectangle ITextControlPos.ToScreen()
    {
      try
      {
        return this.myConv.TextControlLineColumn_To_Screen(this.myPos);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return new System.Drawing.Rectangle(new System.Drawing.Point(), new System.Drawing.Size(1, 1));
      }
    }

    TextControlLineColumn ITextControlPos.ToTextControlLineColumn()
    {
      // The stored value is returned without conversion, so there is nothing to catch.
      return this.myPos;
    }

    ITextControl ITextControlPos.TextControl
    {
      get { return this.myConv.TextControl; }
    }

    #endregion

    #region IEquatable<ITextControlPos> Members

    /// <summary>
    /// Equal only to another text control line/column position with equal coordinates; other position
    /// kinds are never equal.
    /// </summary>
    public bool Equals([CanBeNull] ITextControlPos iother)
    {
      // A null or any other kind of position fails the cast and compares unequal.
      var other = iother as TextControlPosTextControlLineColumn;
      if (ReferenceEquals(null, other))
      {
        return false;
      }
      return ReferenceEquals(this, other) || other.myPos.Equals(this.myPos);
    }

    #endregion
  }
}
