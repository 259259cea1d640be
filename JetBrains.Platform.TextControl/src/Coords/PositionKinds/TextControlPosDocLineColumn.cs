/*
 * Represents a text control position given as document line and column. Conversions run through
 * the shared conversion core. Document offset is reached directly, while canvas, screen and text
 * control line/column go through the text control's line/column mapping. Each conversion that does
 * work catches exceptions, logs them and returns a fallback, so callers never see the failure.
 * Equality and hashing use only the stored coordinates.
 */
namespace JetBrains.TextControl.Coords.PositionKinds
{
  using System;

  using JetBrains.Annotations;
  using JetBrains.DocumentModel;
  using JetBrains.TextControl.Graphics;
  using JetBrains.Util;

  internal sealed class TextControlPosDocLineColumn : ITextControlPos, IEquatable<ITextControlPos>
  {
    private readonly TextControlCoordinateConversionCore myConv;
    private readonly DocumentCoords myPos;

    public TextControlPosDocLineColumn(TextControlCoordinateConversionCore conv, DocumentCoords pos)
    {
      this.myConv = conv;
      this.myPos = pos;
    }

    #region Equality

    public static bool operator ==([CanBeNull]TextControlPosDocLineColumn left, [CanBeNull]TextControlPosDocLineColumn right)
    {
      return Equals(left, right);
    }

    public static bool operator !=([CanBeNull]TextControlPosDocLineColumn left, [CanBeNull]TextControlPosDocLineColumn right)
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
      // Only an exact type match can be equal; the ITextControlPos overload then compares the
      // stored coordinates.
      return obj.GetType() == typeof(TextControlPosDocLineColumn) && Equals((TextControlPosDocLineColumn)obj);
    }

    public override int GetHashCode()
    {
      return this.myPos.GetHashCode();
    }

    public override string ToString()
    {
      return string.Format("DocLineColumn: {0}", this.myPos);
    }

    #region ITextControlPos Members

    Rect ITextControlPos.ToCanvas()
    {
      try
      {
        // Document line/column is mapped to text control line/column first; the canvas rectangle
        // is then taken from that.
        return this.myConv.TextControlLineColumn_To_Canvas(this.myConv.DocLineColumn_To_TextControlLineColumn(this.myPos));
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return new Rect(new PointEx(), new Size(new Width(1), new Height(1)));
      }
    }

    /// <summary>
    /// No conversion is needed, so no exception handling wraps this return.
    /// </summary>
    DocumentCoords ITextControlPos.ToDocLineColumn()
    {
      return this.myPos;
    }

    int ITextControlPos.ToDocOffset()
    {
      try
      {
        // Keeps only Offset from the converted value, dropping any virtual part beyond the line
        // end.
        return this.myConv.DocLineColumn_To_DocOffset(this.myPos).Offset;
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
        return this.myConv.DocLineColumn_To_DocOffset(this.myPos);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return default(DocOffsetAndVirtual);
      }
    }

    /// <summary>
    /// On failure it returns an empty retained position bound to the same text control.
    /// </summary>
    ITextControlPos ITextControlPos.ToRetainedPos()
    {
      try
      {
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
        return this.myConv.TextControlLineColumn_To_Screen(this.myConv.DocLineColumn_To_TextControlLineColumn(this.myPos));
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return new System.Drawing.Rectangle(new System.Drawing.Point(), new System.Drawing.Size(1, 1));
      }
    }

    TextControlLineColumn ITextControlPos.ToTextControlLineColumn()
    {
      try
      {
        return this.myConv.DocLineColumn_To_TextControlLineColumn(this.myPos);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return default(TextControlLineColumn);
      }
    }

    ITextControl ITextControlPos.TextControl
    {
      get { return this.myConv.TextControl; }
    }

    #endregion

    #region IEquatable<ITextControlPos> Members

    /// <summary>
    /// Positions of other kinds are never equal to this one, even when both denote the same
    /// document place.
    /// </summary>
    public bool Equals([CanBeNull] ITextControlPos iother)
    {
      var other = iother as TextControlPosDocLineColumn;
      if (ReferenceEquals(null, other))
      {
        return false;
      }
      return ReferenceEquals(this, other) || other.myPos.Equals(this.myPos);
    }

    #endregion
  }
}
