/*
 * Keeps a position as the document offset plus virtual spaces it was made from, and converts it to
 * the other kinds through the shared conversion core on each call, so the results follow the
 * current layout of the view. Canvas, screen and visual line/column all go through
 * DocOffset_To_TextControlLineColumn first. Document line/column uses the core's document step. A
 * failed conversion is logged and replaced by a fallback: a 1x1 cell at the origin, a zero value,
 * or an empty retained position. Equality and hashing use only the stored offset and virtual
 * spaces.
 */
namespace JetBrains.TextControl.Coords.PositionKinds
{
  using System;

  using JetBrains.Annotations;
  using JetBrains.DocumentModel;
  using JetBrains.TextControl.Graphics;
  using JetBrains.Util;

  /// <summary>
  /// A position given by a document offset and the virtual spaces past it. Conversions that can fail log the error and
  /// return a default instead of throwing.
  /// </summary>
  internal sealed class TextControlPosDocOffset : ITextControlPos, IEquatable<ITextControlPos>
  {
    /// <summary>
    /// Shared with the other positions of the same text control. It supplies both the conversions
    /// and TextControl.
    /// </summary>
    private readonly TextControlCoordinateConversionCore myConv;
    /// <summary>
    /// Set once in the constructor; every conversion starts from it.
    /// </summary>
    private readonly DocOffsetAndVirtual myPos;

    public TextControlPosDocOffset(TextControlCoordinateConversionCore conv, DocOffsetAndVirtual pos)
    {
      this.myConv = conv;
      this.myPos = pos;
    }

    #region Equality

    /// <summary>
    /// Goes through the static object.Equals, which handles nulls and then calls the overridden
    /// Equals(object).
    /// </summary>
    public static bool operator ==([CanBeNull]TextControlPosDocOffset left, [CanBeNull]TextControlPosDocOffset right)
    {
      return Equals(left, right);
    }

    public static bool operator !=([CanBeNull]TextControlPosDocOffset left, [CanBeNull]TextControlPosDocOffset right)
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
      // The exact type check keeps other position kinds unequal even when they stand at the same
      // place. The cast then picks the Equals(ITextControlPos) overload.
      return obj.GetType() == typeof(TextControlPosDocOffset) && Equals((TextControlPosDocOffset)obj);
    }

    public override int GetHashCode()
    {
      // Agrees with Equals, which also looks only at myPos.
      return this.myPos.GetHashCode();
    }

    public override string ToString()
    {
      return string.Format("DocOffset: {0}", this.myPos);
    }

    #region ITextControlPos Members

    Rect ITextControlPos.ToCanvas()
    {
      try
      {
        // The offset is converted to text control line/column before reaching canvas or screen.
        return this.myConv.TextControlLineColumn_To_Canvas(this.myConv.DocOffset_To_TextControlLineColumn(this.myPos));
      }
      catch (Exception e)
      {
        // On failure the fallback is a 1x1 cell at the canvas origin instead of an exception.
        Logger.LogException(e);
        return new Rect(new PointEx(), new Size(new Width(1), new Height(1)));
      }
    }

    DocumentCoords ITextControlPos.ToDocLineColumn()
    {
      try
      {
        // Virtual spaces are added to the column: an offset at column 2 of its line with 3 virtual
        // spaces gives column 5.
        return this.myConv.DocOffset_To_DocLineColumn(this.myPos);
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
        return this.myPos.Offset;
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return default(int);
      }
    }

    /// <summary>
    /// The stored offset is returned without conversion, so this call cannot fail.
    /// </summary>
    DocOffsetAndVirtual ITextControlPos.ToDocOffsetAndVirtual()
    {
      return this.myPos;
    }

    ITextControlPos ITextControlPos.ToRetainedPos()
    {
      try
      {
        // Freeze reads the document line/column, offset and visual line/column from this position
        // now. Those reads already fall back to defaults on failure, so this catch covers only
        // Freeze itself throwing, which then gives the all-zero retained position.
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
        return this.myConv.TextControlLineColumn_To_Screen(this.myConv.DocOffset_To_TextControlLineColumn(this.myPos));
      }
      catch (Exception e)
      {
        // Same fallback as ToCanvas: a 1x1 rectangle at the screen origin.
        Logger.LogException(e);
        return new System.Drawing.Rectangle(new System.Drawing.Point(), new System.Drawing.Size(1, 1));
      }
    }

    TextControlLineColumn ITextControlPos.ToTextControlLineColumn()
    {
      try
      {
        return this.myConv.DocOffset_To_TextControlLineColumn(this.myPos);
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
    /// Equal only to another document offset position with equal coordinates; other position
    /// kinds are never equal.
    /// </summary>
    public bool Equals([CanBeNull] ITextControlPos iother)
    {
      // A null or any other kind of position fails the cast and compares unequal.
      var other = iother as TextControlPosDocOffset;
      if (ReferenceEquals(null, other))
      {
        return false;
      }
      return ReferenceEquals(this, other) || other.myPos.Equals(this.myPos);
    }

    #endregion
  }
}
