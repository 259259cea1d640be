/*
 * Provides the abstract base for drawing one popup menu item. `LayoutTopDown` turns per-cell sizes
 * into a set of item-local rectangles. `GetSize`, `HitTest` and `Paint` read those rectangles, so
 * layout must run first. `Paint` moves the origin to `Location` and clips, then the derived class
 * draws. `SafePanel` registers itself with `SafeControlManager` on construction and reports its
 * disposal there.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.UI.Icons;
using JetBrains.UI.Options.Helpers;
using JetBrains.UI.Resources;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.UI.PopupMenu.Impl
{
  public abstract class JetPopupMenuItemView : IJetPopupMenuItemView
  {
    #region Dimensionaliti

    /// <summary>
    /// Pixel constants; `Margin` is the one-pixel upper, left and right border used by the layout
    /// and by `ExcludeUpperMargin`.
    /// </summary>
    public static class Dim
    {
      public static readonly Size GroupHeaderGap = new Size(1, 0);

      public static readonly Size IconMargin = new Size(2, 2);

      public static readonly Size IconMinSize = SystemInformation.SmallIconSize;

      public static readonly Size LabelMargin = new Size(7, 2);

      public static readonly Size LabelMinDesiredSize = new Size(50, 0);

      public static readonly Size Margin = new Size(1, 1);

      public static readonly Size SelectionBorder = new Size(1, 1);

      public static readonly Size Separator = new Size(0, 1);

      public static readonly Size DisplayNameToShortcutTextGap = SystemInformation.SmallIconSize;

      public static readonly Size TailGlyphSeparatorWidth = new Size(1, 1);

      public static readonly Size TailGlyphMargin = new Size(1, 1);
    }
    #endregion

    protected readonly JetPopupMenuItem myItem;
    /// <summary>
    /// (-1,-1) until the owner assigns a position.
    /// </summary>
    protected Point myLocation = new Point(-1, -1);
    protected readonly RenderParams mySharedRenderParams;

    /// <summary>
    /// Item-local rectangles computed by `LayoutTopDown`, starting at (0,0) because `RTotal` is
    /// reset to `Rectangle.Empty`.
    /// </summary>
    protected Rectangle RGradientPart;
    protected Rectangle RMarginLeft;
    protected Rectangle RMarginRight;
    protected Rectangle RMarginUpper;
    protected Rectangle RNonGradientPart;
    protected Rectangle RTotal;
    protected Rectangle RUpperMarginGradientPart;
    protected Rectangle RUpperMarginNonGradientPart;

    protected JetPopupMenuItemView(JetPopupMenuItem item, [NotNull] RenderParams renderparamsShared)
    {
      if (item == null)
        throw new ArgumentNullException("item");
      if (renderparamsShared == null)
        throw new ArgumentNullException("renderparamsShared");

      myItem = item;
      mySharedRenderParams = renderparamsShared;
    }

    /// <summary>
    /// Excluding the upper margin drops `Dim.Margin.Height` (1) from the height, e.g. 120x22
    /// becomes 120x21.
    /// </summary>
    public Size GetSize(JetPopupMenuItemViewPresentationFlags flags)
    {
      if ((flags & JetPopupMenuItemViewPresentationFlags.ExcludeUpperMargin) == 0)
        return RTotal.Size;
      return RTotal.Size - new Size(0, Dim.Margin.Height);
    }

    /// <summary>
    /// Compares Y only and uses the full height, margin included. With `Location.Y`=40 and height
    /// 22: Y=39 gives Above, 40..61 gives Bulk, 62 gives Below.
    /// </summary>
    public virtual JetPopupMenuItemViewHitTestResult HitTest(Point pt)
    {
      if (pt.Y < Location.Y) return JetPopupMenuItemViewHitTestResult.Above;
      if (pt.Y >= Location.Y + GetSize(JetPopupMenuItemViewPresentationFlags.None).Height) return JetPopupMenuItemViewHitTestResult.Below;
      return JetPopupMenuItemViewHitTestResult.Bulk;
    }

    public JetPopupMenuItem Item
    {
      get
      {
        return myItem;
      }
    }

    public Point Location
    {
      get
      {
        return myLocation;
      }
      set
      {
        myLocation = value;
      }
    }

    /// <summary>
    /// Width is the sum of the cell widths and height is their maximum, e.g. cells 24x22, 80x18 and
    /// 16x20 give 120x22. The gradient part spans x 0..24 (the first cell) and the non-gradient
    /// part spans 24..120. The upper margin covers y 0..1, and the side margins are 1 wide from y=1
    /// to 22. `cells` must have at least one element because `cells[0]` is read.
    /// </summary>
    public virtual Size LayoutTopDown(Size[] cells, IGraphicsContainer gc)
    {
      RTotal = Rectangle.Empty;
      foreach(var size in cells)
      {
        RTotal.Width += size.Width;
        RTotal.Height = RTotal.Height >= size.Height ? RTotal.Height : size.Height;
      }
      RMarginUpper = new Rectangle(RTotal.Location, new Size(RTotal.Width, Dim.Margin.Height));
      RMarginLeft = Rectangle.FromLTRB(RTotal.Left, RMarginUpper.Bottom, RTotal.Left + Dim.Margin.Width, RTotal.Bottom);
      RMarginRight = Rectangle.FromLTRB(RTotal.Right - Dim.Margin.Width, RMarginUpper.Bottom, RTotal.Right, RTotal.Bottom);
      RUpperMarginGradientPart = Rectangle.FromLTRB(RMarginUpper.Left, RMarginUpper.Top, cells[0].Width, RMarginUpper.Bottom);
      RUpperMarginNonGradientPart = Rectangle.FromLTRB(RUpperMarginGradientPart.Right, RMarginUpper.Top, RMarginUpper.Right, RMarginUpper.Bottom);
      RGradientPart = Rectangle.FromLTRB(RTotal.Left, RTotal.Top, cells[0].Width, RTotal.Bottom);
      RNonGradientPart = Rectangle.FromLTRB(RGradientPart.Right, RTotal.Top, RTotal.Right, RTotal.Bottom);
      return RTotal.Size;
    }

    protected abstract void PaintWithUpperMargin(Graphics g, JetPopupMenuView.ColorSet colors, JetPopupMenuItemViewPresentationFlags flags);

    /// <summary>
    /// When the upper margin is excluded, the origin moves up 1 and the clip starts at y=1, hiding
    /// the margin row while the rest keeps its place. Otherwise the clip covers the full size at
    /// `Location`. The clip is intersected with any existing one.
    /// </summary>
    public void Paint(Graphics g, JetPopupMenuView.ColorSet colors, JetPopupMenuItemViewPresentationFlags flags)
    {
      var upperMarginSize = (flags & JetPopupMenuItemViewPresentationFlags.ExcludeUpperMargin) == 0 ? new Size(0, 0) : new Size(0, Dim.Margin.Height);
      using (g.PushOrigin(Location - upperMarginSize))
      {
        g.SetClip(new Rectangle((Point)upperMarginSize, GetSize(flags)), CombineMode.Intersect);
        PaintWithUpperMargin(g, colors, flags);
      }
    }

    public abstract Size[] LayoutBottomUp(IGraphicsContainer gc);
  }
}

namespace JetBrains.UI.CommonControls
{
  /// <summary>
  /// Base disposal runs before `SafeControlManager` is notified, and the `disposing` flag is passed
  /// through. `ITopLevelOwner` exposes the protected `Control.GetTopLevel`.
  /// </summary>
  public abstract class SafePanel : Panel, ITopLevelOwner
  {
    protected SafePanel()
    {
      SafeControlManager.Register(this);
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      SafeControlManager.ControlDisposed(this, disposing);
    }

    bool ITopLevelOwner.GetTopLevel()
    {
      return GetTopLevel();
    }
  }
}
