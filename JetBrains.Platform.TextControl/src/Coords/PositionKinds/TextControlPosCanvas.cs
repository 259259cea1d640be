/*
 * Represents a text control position given as a point on the canvas. Each conversion goes through
 * the shared conversion core. The point is first mapped to the text control's line and column,
 * then to document line/column, document offset or screen. Every conversion catches any exception,
 * logs it and returns a fallback: a default value, a 1×1 rectangle at the origin, or an empty
 * retained position. Callers get a value instead of an exception. Equality and hashing use only
 * the point, and the conversion core is ignored.
 */
namespace JetBrains.TextControl.Coords.PositionKinds
{
  using System;

  using JetBrains.Annotations;
  using JetBrains.TextControl.Graphics;

  internal sealed class TextControlPosCanvas : ITextControlPos, IEquatable<ITextControlPos>
  {
    private readonly TextControlCoordinateConversionCore myConv;
    private readonly PointEx myPoint;

    public TextControlPosCanvas(TextControlCoordinateConversionCore conv, PointEx point)
    {
      this.myConv = conv;
      this.myPoint = point;
    }

    #region Equality

    public static bool operator ==([CanBeNull]TextControlPosCanvas left, [CanBeNull]TextControlPosCanvas right)
    {
      return Equals(left, right);
    }

    public static bool operator !=([CanBeNull]TextControlPosCanvas left, [CanBeNull]TextControlPosCanvas right)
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
      // Only an instance of exactly this type can be equal; the comparison then falls through to
      // the ITextControlPos overload, which compares points.
      return obj.GetType() == typeof(TextControlPosCanvas) && Equals((TextControlPosCanvas)obj);
    }

    public override int GetHashCode()
    {
      // Matches Equals, which compares only the point, so equal positions hash alike.
      return this.myPoint.GetHashCode();
    }

    public override string ToString()
    {
      return string.Format("CanvasPoint: {0}", this.myPoint);
    }

    #region ITextControlPos Members

    /// <summary>
    /// The canvas form is already known: a 1×1 rectangle whose corner is the stored point.
    /// </summary>
    Rect ITextControlPos.ToCanvas()
    {
      try
      {
        return new Rect(myPoint, new Size(new Width(1), new Height(1)));
      }
      catch (Exception e)
      {
        JetBrains.Util.Logger.LogException(e);
        return new Rect(new PointEx(), new Size(new Width(1), new Height(1)));
      }
    }

    DocumentModel.DocumentCoords ITextControlPos.ToDocLineColumn()
    {
      try
      {
        return this.myConv.TextControlLineColumn_To_DocLineColumn(this.myConv.Canvas_To_TextControlLineColumn(this.myPoint));
      }
      catch (Exception e)
      {
        JetBrains.Util.Logger.LogException(e);
        return default(DocumentModel.DocumentCoords);
      }
    }

    int ITextControlPos.ToDocOffset()
    {
      try
      {
        return this.myConv.TextControlLineColumn_To_DocOffset(this.myConv.Canvas_To_TextControlLineColumn(this.myPoint)).Offset;
      }
      catch (Exception e)
      {
        JetBrains.Util.Logger.LogException(e);
        return default(int);
      }
    }

    DocOffsetAndVirtual ITextControlPos.ToDocOffsetAndVirtual()
    {
      try
      {
        return this.myConv.TextControlLineColumn_To_DocOffset(this.myConv.Canvas_To_TextControlLineColumn(this.myPoint));
      }
      catch (Exception e)
      {
        JetBrains.Util.Logger.LogException(e);
        return default(DocOffsetAndVirtual);
      }
    }

    /// <summary>
    /// Freezes this position into a retained one; on failure it returns an empty retained position
    /// for the same text control.
    /// </summary>
    ITextControlPos ITextControlPos.ToRetainedPos()
    {
      try
      {
        return TextControlPosRetained.Freeze(this);
      }
      catch (Exception e)
      {
        JetBrains.Util.Logger.LogException(e);
        return TextControlPosRetained.CreateEmpty(this.myConv.TextControl);
      }
    }

    System.Drawing.Rectangle ITextControlPos.ToScreen()
    {
      try
      {
        return this.myConv.TextControlLineColumn_To_Screen(this.myConv.Canvas_To_TextControlLineColumn(this.myPoint));
      }
      catch (Exception e)
      {
        JetBrains.Util.Logger.LogException(e);
        return new System.Drawing.Rectangle(new System.Drawing.Point(), new System.Drawing.Size(1, 1));
      }
    }

    TextControlLineColumn ITextControlPos.ToTextControlLineColumn()
    {
      try
      {
        return this.myConv.Canvas_To_TextControlLineColumn(this.myPoint);
      }
      catch (Exception e)
      {
        JetBrains.Util.Logger.LogException(e);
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
    /// A position of another kind never equals this one, even if both convert to the same document
    /// place.
    /// </summary>
    public bool Equals([CanBeNull] ITextControlPos iother)
    {
      var other = iother as TextControlPosCanvas;
      if (ReferenceEquals(null, other))
      {
        return false;
      }
      return ReferenceEquals(this, other) || other.myPoint.Equals(this.myPoint);
    }

    #endregion
  }
}
