using System;
using System.Windows;
using System.Windows.Forms;
using JetBrains.DataFlow;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;

namespace JetBrains.UI
{
  /// <summary>
  /// An anchoring rectangle which contains a single, unchanging, value.
  /// </summary>
  public class StaticAnchoringRect : AnchoringRect
  {
    #region Construction

    /// <summary>
    /// Initialises a new instance of the <see cref="StaticAnchoringRect"/> class from a <see cref="Point"/>.
    /// </summary>
    /// <param name="location">The location of the dockable.</param>
    public StaticAnchoringRect(Lifetime lifetime, Point location)
      : this(lifetime, new Rect (location, default (Size)))
    {
    }

    /// <summary>
    /// Initialises a new instance of the <see cref="StaticAnchoringRect"/> class from a <see cref="Rect"/>.
    /// </summary>
    /// <param name="anchor">The anchoring rectangle.</param>
    public StaticAnchoringRect(Lifetime lifetime, Rect anchor)
      : base(lifetime)
    {
      // The value is set once here; a point gives a zero-sized rectangle.
      Rectangle.Value = anchor;
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Gets the anchoring rect by building it from the current mouse position.
    /// </summary>
    /// <returns>The created anchoring rect.</returns>
    public static StaticAnchoringRect FromCurrentMousePosition(Lifetime lifetime)
    {
      // With no offset given, the anchor is shifted 16x16 pixels from the pointer, away from the
      // cursor graphics.
      return FromCurrentMousePosition(lifetime, new System.Drawing.Size(16, 16));
    }

    /// <summary>
    /// Gets the anchoring rect by building it from the current mouse position.
    /// </summary>
    /// <param name="offset">How much to shift the anchoring rectangle from the current mouse position, e.g. mouse cursor
    /// graphics around.
    /// </param>
    /// <returns>The created anchoring rect.</returns>
    public static StaticAnchoringRect FromCurrentMousePosition(Lifetime lifetime, System.Drawing.Size offset)
    {
      // The anchor spans twice the double-click size, centred on the pointer plus the offset. For
      // example, with a 4x4 size and a 16x16 offset, the pointer at (100,100) gives (112,112) with
      // size 8x8.
      System.Drawing.Size sizeDoubleClick = SystemInformation.DoubleClickSize;
      System.Drawing.Point ptMouse = Control.MousePosition;
      System.Drawing.Rectangle rectScreen = Screen.GetBounds (ptMouse);

      // Convert the System.Drawing rect to the System.Windows one.
      Rect rect = SizeAndLength.ToAvalonRect96(new System.Drawing.Rectangle(ptMouse + offset - sizeDoubleClick, sizeDoubleClick + sizeDoubleClick));
      // The anchor is clipped to the screen under the pointer, so a popup is not anchored to an
      // area that lies off that screen.
      rect = Rects.ClipSmart(rect, SizeAndLength.ToAvalonRect96(rectScreen));

      return new StaticAnchoringRect(lifetime, rect);
    }

    #endregion
  }
}
