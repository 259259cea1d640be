/*
 * Lays out and paints one ordinary popup menu row as two cells: an icon cell, and a label cell
 * that holds the display name, optional shortcut text and an optional tail glyph with a separator.
 * LayoutBottomUp measures the size each cell wants and caches it. LayoutTopDown receives the final
 * cell sizes and turns them into the item-relative R* rectangles. PaintWithUpperMargin and HitTest
 * only read those rectangles, so layout must run first. Painting also writes foreground and
 * background hints into the shared render params before the text is drawn.
 */
namespace JetBrains.UI.PopupMenu.Impl
{
  using System;
  using System.Drawing;
  using System.Windows.Forms;
  using Annotations;
  using Icons;
  using Util;
  using Util.Colors;

  public class JetPopupMenuNormalItemView : JetPopupMenuItemView
  {
    /// <summary>
    /// Left and right each sum the margin, selection border and icon margin, but the bottom leaves
    /// out Dim.Margin.Height, so only the top carries the outer margin. For example, margin 2,
    /// border 1 and icon margin 3 on every axis give 6,6,6,4.
    /// </summary>
    protected static Padding IconCellPadding 
    {
      get
      {
        return new Padding(
          Dim.Margin.Width + Dim.SelectionBorder.Width + Dim.IconMargin.Width,
          Dim.Margin.Height + Dim.SelectionBorder.Height + Dim.IconMargin.Height,
          Dim.Margin.Width + Dim.SelectionBorder.Width + Dim.IconMargin.Width,
          Dim.SelectionBorder.Height + Dim.IconMargin.Height
          ); 
      }
    }
    /// <summary>
    /// Equals LabelCellPadding_TextPart and LabelCellPadding_AroundPartsToFullSell added side by
    /// side, so the two-step deflate in LayoutTopDown yields the same text area as this single
    /// padding.
    /// </summary>
    protected static Padding LabelCellPadding
    {
      get
      {
        return new Padding(
          Dim.LabelMargin.Width,
          Dim.Margin.Height + Dim.SelectionBorder.Height + Dim.LabelMargin.Height,
          Dim.LabelMargin.Width + Dim.SelectionBorder.Width + Dim.Margin.Width,
          Dim.LabelMargin.Height + Dim.SelectionBorder.Height
        );
      }
    }

    protected static Padding LabelCellPadding_TextPart
    {
      get
      {
        return new Padding(
          Dim.LabelMargin.Width,
          Dim.LabelMargin.Height,
          Dim.LabelMargin.Width,
          Dim.LabelMargin.Height
        );
      }
    }

    /// <summary>
    /// The ring between the label cell edge and the area that holds the text and tail glyph. Its
    /// left side is zero because the left margin and selection border are counted in
    /// IconCellPadding.
    /// </summary>
    protected static Padding LabelCellPadding_AroundPartsToFullSell
    {
      get
      {
        return new Padding(
          0,
          Dim.Margin.Height + Dim.SelectionBorder.Height, 
          Dim.SelectionBorder.Width + Dim.Margin.Width,
          Dim.SelectionBorder.Height
        );
      }
    }

    /// <summary>
    /// Used both to measure (at 96 dpi) and to paint Item.Icon and Item.TailGlyph.
    /// </summary>
    readonly IThemedIconManager myThemedIconManager;

    /// <summary>
    /// Set by LayoutTopDown relative to the item's Location, not the menu: HitTest shifts the point
    /// by Location before testing RTailGlyph.
    /// </summary>
    protected Rectangle RDisplayName;
    protected Rectangle RIcon;
    protected Rectangle RIconPlace;
    protected Rectangle RSelectionBody;
    protected Rectangle RSelectionBorderLeft;
    protected Rectangle RSelectionBorderLower;
    protected Rectangle RSelectionBorderRight;
    protected Rectangle RSelectionBorderUpper;
    protected Rectangle RShortcutText;
    protected Rectangle RTailGlyph;
    protected Rectangle RTailGlyphSeparatorHot;
    protected Rectangle RTailGlyphSeparatorCold;
    protected Rectangle RTailGlyphSeparatedSelectionBody;

    /// <summary>
    /// False when LayoutTopDown had to scale the icon down to fit its place.
    /// </summary>
    protected bool myIsIconFit;

    public JetPopupMenuNormalItemView([NotNull] JetPopupMenuItem item, [NotNull] RenderParams renderparamsShared, [NotNull] IThemedIconManager themedIconManager)
      : base(item, renderparamsShared)
    {
      if (themedIconManager == null)
        throw new ArgumentNullException("themedIconManager");
      myThemedIconManager = themedIconManager;
    }

    /// <summary>
    /// Returns the icon's 96 dpi size, or empty when there is no icon, with each side raised to
    /// Dim.IconMinSize. An item without an icon therefore still reserves the minimum icon column; a
    /// 12x20 icon with a 16x16 minimum gives 16x20.
    /// </summary>
    protected Size GetIconConstrainedSize()
    {
      var icon = Item.Icon;
      var text = Item.Icon == null ? Size.Empty : myThemedIconManager.Icons[icon].MeasureGdip(RasterizationResolution.DeviceIndependent96dpi);
      text.Width = Math.Max(text.Width, Dim.IconMinSize.Width);
      text.Height = Math.Max(text.Height, Dim.IconMinSize.Height);
      return text;

    }

    /// <summary>
    /// Only refines Bulk hits on expandable items. A disabled expandable item reports
    /// ActiveTailGlyph anywhere in the row. An enabled one reports it only inside a non-collapsed
    /// RTailGlyph, with the point made item-relative first.
    /// </summary>
    public override JetPopupMenuItemViewHitTestResult HitTest(Point pt)
    {
      var debug = base.HitTest(pt);

      if (debug == JetPopupMenuItemViewHitTestResult.Bulk && (Item.Style & MenuItemStyle.CanExpand) != 0)
      {
        if ((Item.Style & MenuItemStyle.Enabled) == 0)
          return JetPopupMenuItemViewHitTestResult.ActiveTailGlyph;
        if (!RTailGlyph.IsCollapsed() && RTailGlyph.Contains(pt - (Size)Location))
          return JetPopupMenuItemViewHitTestResult.ActiveTailGlyph;
      }

      return debug;
    }

    /// <summary>
    /// Filled on the first LayoutBottomUp call and returned as-is afterwards; nothing in this class
    /// clears it, so later changes to text or icons are not re-measured here.
    /// </summary>
    Size[] myCache_LayoutBottomUp_ResultCells;
    /// <summary>
    /// Returns two cells: [0] is the constrained icon plus IconCellPadding, and [1] is the label
    /// cell with the text, tail glyph and optional separator inside the outer ring.
    /// </summary>
    public override Size[] LayoutBottomUp(IGraphicsContainer gc)
    {
      if (myCache_LayoutBottomUp_ResultCells != null)
        return myCache_LayoutBottomUp_ResultCells;

      var iconConstrainedSize = GetIconConstrainedSize();

      var displayName = Item.DisplayName.GetSize(gc.Graphics, mySharedRenderParams);
      var shortcutText = Item.ShortcutText.GetSize(gc.Graphics, mySharedRenderParams);
      var labelCellPadding_TextPart = LabelCellPadding_TextPart;

      // Name and shortcut are placed side by side with the gap between them, then the text padding
      // is added.
      var textPart = Rects.StackHorizontally(Dim.DisplayNameToShortcutTextGap.Width, displayName,
        shortcutText) + labelCellPadding_TextPart.Size;

      // The tail glyph margin is added twice, once for each side of the glyph.
      var tailPart = Item.TailGlyph == null
        ? Size.Empty
        : myThemedIconManager.Icons[Item.TailGlyph].MeasureGdip(RasterizationResolution.DeviceIndependent96dpi) +
          Dim.TailGlyphMargin + Dim.TailGlyphMargin;

      // Separator width is reserved only for an enabled, expandable item with a tail glyph.
      // LayoutTopDown repeats this exact condition; if the two differ, the docking there stops
      // matching the measured width.
      var tailPartAndSep = tailPart.IsCollapsed() || !Item.IsEnabled || !Item.IsExpandable
        ? tailPart
        : tailPart + new Size(Dim.TailGlyphSeparatorWidth.Width, 0);

      var aroundPartsCorearea = Rects.StackHorizontally(0, textPart, tailPartAndSep);
      var aroundPartsCore = aroundPartsCorearea + LabelCellPadding_AroundPartsToFullSell.Size;

      return myCache_LayoutBottomUp_ResultCells =
        new[]
        {
          iconConstrainedSize + IconCellPadding.Size,
          aroundPartsCore
        };
    }

    Size[] myCache_LayoutTopDown_InputCells;

    public override Size LayoutTopDown(Size[] cells, IGraphicsContainer gc)
    {
      #region Layout caching 

      // Compares each new cell with the previous input when the lengths match. Any differing entry
      // clears the cache so the full layout runs again.
      if (myCache_LayoutTopDown_InputCells != null)
        if (cells.Length == myCache_LayoutTopDown_InputCells.Length)
          for (var i = 0; i < cells.Length; ++i)
            if (cells[i] != myCache_LayoutTopDown_InputCells[i])
            {
              myCache_LayoutTopDown_InputCells = null;
              break;
            }
      if (myCache_LayoutTopDown_InputCells != null)
        return RTotal.Size;
      // Keeps a copy, so changes the caller later makes to its array do not affect the next
      // comparison.
      myCache_LayoutTopDown_InputCells = (Size[])cells.Clone();

      #endregion

      // RTotal and the RMargin* rectangles read below come from the base layout, so this call must
      // come first.
      base.LayoutTopDown(cells, gc);

      #region Tabularize

      // Each cell becomes a full-height column at the running x offset; widths 24 and 150 give
      // columns starting at x 0 and x 24.
      var tabCells = new Rectangle[cells.Length];
      for (int i = 0, sum = 0; i < cells.Length; ++i)
      {
        tabCells[i] = new Rectangle(new Point(sum, 0), new Size(cells[i].Width, RTotal.Height));
        sum += cells[i].Width;
      }

      #endregion

      // The border frame sits inside the side margins and just below the upper margin. The lower
      // edge reaches RTotal.Bottom, as there is no lower margin. The left and right strips span
      // only between the upper and lower strips, so the corners are not covered twice.
      RSelectionBorderUpper = Rectangle.FromLTRB(RMarginLeft.Right, RMarginUpper.Bottom, RMarginRight.Left, RMarginUpper.Bottom + Dim.SelectionBorder.Height);
      RSelectionBorderLower = Rectangle.FromLTRB(RMarginLeft.Right, RTotal.Bottom - Dim.SelectionBorder.Height, RMarginRight.Left, RTotal.Bottom);

      RSelectionBorderLeft = Rectangle.FromLTRB(RMarginLeft.Right, RSelectionBorderUpper.Bottom, RMarginLeft.Right + Dim.SelectionBorder.Width, RSelectionBorderLower.Top);
      RSelectionBorderRight = Rectangle.FromLTRB(RMarginRight.Left - Dim.SelectionBorder.Width, RSelectionBorderUpper.Bottom, RMarginRight.Left, RSelectionBorderLower.Top);

      RSelectionBody = Rectangle.FromLTRB(RSelectionBorderLeft.Right, RSelectionBorderUpper.Bottom, RSelectionBorderRight.Left, RSelectionBorderLower.Top);

      // Uses the raw size rather than GetIconConstrainedSize, so an icon smaller than the minimum
      // is centered instead of enlarged.
      var rawIconSize = Item.Icon == null ? Size.Empty : myThemedIconManager.Icons[Item.Icon].MeasureGdip(RasterizationResolution.DeviceIndependent96dpi);



      {
        #region Icon place and icon itself

        var firstCell = tabCells[0];
        RIconPlace = Rectangle.FromLTRB(firstCell.Left + IconCellPadding.Left, firstCell.Top + IconCellPadding.Top,
          firstCell.Right - IconCellPadding.Right, firstCell.Bottom - IconCellPadding.Bottom);

        // A column narrower than the icon padding yields a negative place; the icon is then
        // dropped entirely.
        if (RIconPlace.Width < 0 || RIconPlace.Height < 0)
        {
          RIconPlace = RIcon = Rectangle.Empty;
        }
        else
        {
          // Scales by the smaller ratio to keep the aspect ratio: a 32x32 icon in a 16x20 place
          // gives k = min(0.5, 0.625) = 0.5, so 16x16. With no icon the raw size is empty, so this
          // branch is skipped.
          if (rawIconSize.Width > RIconPlace.Width || rawIconSize.Height > RIconPlace.Height)
          {
            myIsIconFit = false;
            var k = Math.Min(RIconPlace.Width / (float) rawIconSize.Width, RIconPlace.Height / (float) rawIconSize.Height);
            rawIconSize.Width = (int) (rawIconSize.Width*k);
            rawIconSize.Height = (int) (rawIconSize.Height*k);
          }
          else
            myIsIconFit = true;

          RIcon = new Rectangle(RIconPlace.Location, rawIconSize);
          // Centers the icon in its place, with integer division rounding the offset down.
          RIcon.Location += new Size((RIconPlace.Width - RIcon.Width)/2, (RIconPlace.Height - RIcon.Height)/2);
        }

        #endregion
      }

      // Cleared so that parts missing on this pass, such as an absent shortcut, do not keep
      // rectangles from an earlier layout.
      RDisplayName = RShortcutText = RTailGlyph = RTailGlyphSeparatorHot = RTailGlyphSeparatorCold = Rectangle.Empty;

      {
        // These measurements repeat those in LayoutBottomUp and must stay in step with them, or
        // cell 1 will not hold what is docked into it.
        var displayNameSize = Item.DisplayName.GetSize(gc.Graphics, mySharedRenderParams);
        var tailGlyphSizeOpt = Item.TailGlyph == null ? null : (Size?)myThemedIconManager.Icons[Item.TailGlyph].MeasureGdip(RasterizationResolution.DeviceIndependent96dpi);
        var tailGlyphSize = !tailGlyphSizeOpt.HasValue ? Size.Empty :
          tailGlyphSizeOpt.Value + Dim.TailGlyphMargin + Dim.TailGlyphMargin;

        var tailGlyphSizeMaybeSep = tailGlyphSize.IsCollapsed() || !Item.IsEnabled || !Item.IsExpandable 
          ? tailGlyphSize 
          : tailGlyphSize + new Size(Dim.TailGlyphSeparatorWidth.Width, 0);

        var shortcutTextSize = Item.ShortcutText.GetSize(gc.Graphics, mySharedRenderParams);

        #region Around parts

        var aroundPartsCore = Rects.Deflate(tabCells[1], LabelCellPadding_AroundPartsToFullSell);
        if (!tailGlyphSizeMaybeSep.IsCollapsed())
        {
          // Cuts a strip of the tail width from the right of the label area. aroundPartsCore
          // shrinks by reference, and the strip is returned.
          var mainAndTailGlyphSep = Rects.Dock(ref aroundPartsCore, DockStyle.Right, tailGlyphSizeMaybeSep);

          // The sizes differ only when separator width was added. The full-height hot separator is
          // taken from the strip's left edge. The cold separator is that strip cut to IconMinSize
          // height and centered. The rest of the strip becomes the highlight area used when the
          // item is expanded.
          if (tailGlyphSizeMaybeSep != tailGlyphSize)
          {
            RTailGlyphSeparatorHot = Rects.Dock(ref mainAndTailGlyphSep, DockStyle.Left, Dim.TailGlyphSeparatorWidth);
            RTailGlyphSeparatorCold = Rects.AlignCenterAndCrop(new Size(RTailGlyphSeparatorHot.Width, Dim.IconMinSize.Height), RTailGlyphSeparatorHot);
            RTailGlyphSeparatedSelectionBody = mainAndTailGlyphSep;
          }

          mainAndTailGlyphSep = mainAndTailGlyphSep.Deflate(Dim.TailGlyphMargin);

          // The glyph is centered in the strip minus its margins, and scaled down only if it is
          // larger.
          RTailGlyph = Rects.AlignCenterAndDownscale(tailGlyphSizeOpt.GetValueOrDefault(), mainAndTailGlyphSep);
        }

        var mainPart = aroundPartsCore.Deflate(LabelCellPadding_TextPart);

        // The name is docked left at its measured width and cropped if the remaining space is
        // narrower.
        RDisplayName = Rects.AlignCenterAndCrop(displayNameSize, Rects.Dock(ref mainPart, DockStyle.Left, displayNameSize));
        if (!shortcutTextSize.IsCollapsed())
        {
          // The gap is consumed first, then the shortcut is docked right, so it is right-aligned
          // in whatever space is left.
          Rects.Dock(ref mainPart, DockStyle.Left, Dim.DisplayNameToShortcutTextGap);
          RShortcutText = Rects.AlignCenterAndCrop(shortcutTextSize, Rects.Dock(ref mainPart, DockStyle.Right, shortcutTextSize));
        }

        #endregion
      }

      return RTotal.Size;
    }

    /// <summary>
    /// Paints in layers, with later fills drawn over earlier ones. It depends on the rectangles
    /// from LayoutTopDown.
    /// </summary>
    protected override void PaintWithUpperMargin(Graphics g, JetPopupMenuView.ColorSet colors, JetPopupMenuItemViewPresentationFlags flags)
    {
      var background = Color.Empty;

      // The plain background is drawn when the row is unselected, or when the selection fill is
      // translucent and would let it show through.
      if ((flags & JetPopupMenuItemViewPresentationFlags.IsSelected) == 0 || colors.SelectionFillHasAlpha)
      {
        JetPopupMenuView.ColorSet.FillRectangles(g, colors.IconColumnLeft, colors.IconColumnMiddle, colors.IconColumnRight, Orientation.Horizontal, RGradientPart);

        // A group header paints a gap strip, the upper margin and the right margin in the menu
        // background, and fills the rest, inset by the gap and margin, with IconColumnRight.
        if (Item.IsGroupHeader)
        {
          using (var myb = new SolidBrush(g.GetNearestColor(colors.Background)))
            g.FillRectangles(myb, new[] { new Rectangle(RNonGradientPart.Location, new Size(Dim.GroupHeaderGap.Width, RNonGradientPart.Size.Height)), RUpperMarginNonGradientPart, RMarginRight });

          background = g.GetNearestColor(colors.IconColumnRight);
          using (var myb = new SolidBrush(background))
            g.FillRectangle(myb,
              new Rectangle(RNonGradientPart.Location + new Size(Dim.GroupHeaderGap.Width, Dim.Margin.Height),
                RNonGradientPart.Size - new Size(Dim.GroupHeaderGap.Width + Dim.Margin.Width, Dim.Margin.Height)));
        }
        else
        {
          background = g.GetNearestColor(colors.Background);
          using (var myb = new SolidBrush(background))
            g.FillRectangle(myb, RNonGradientPart);
        }
      }

      // For a selected row, the margins are repainted and the four border strips are drawn around
      // RSelectionBody.
      if ((flags & JetPopupMenuItemViewPresentationFlags.IsSelected) != 0)
      {
        using (var myb = new SolidBrush(g.GetNearestColor(colors.IconColumnLeft)))
          g.FillRectangle(myb, RMarginLeft);

        JetPopupMenuView.ColorSet.FillRectangles(g, colors.IconColumnLeft, colors.IconColumnMiddle, colors.IconColumnRight, Orientation.Horizontal, RUpperMarginGradientPart);

        using (var myb = new SolidBrush(g.GetNearestColor(colors.Background)))
          g.FillRectangles(myb, new[] { RUpperMarginNonGradientPart, RMarginRight });

        using (var myb = new SolidBrush(g.GetNearestColor(colors.SelectionBorder)))
          g.FillRectangles(myb, new[] { RSelectionBorderLeft, RSelectionBorderRight, RSelectionBorderUpper, RSelectionBorderLower });

        if (Item.IsWithActions)
        {
          // Tracks an opaque approximation of the gradient's middle, for text contrast. A
          // translucent colour is made opaque and blended with colors.Background using alpha/255
          // as the factor; alpha 128 gives about 0.5.
          background = ColorManagement.Mix(colors.SelectionFillCenterTop, colors.SelectionFillCenterBottom, 0.5);

          if (background.A < 255)
          {
            var factor = background.A/255.0;
            background = Color.FromArgb(255, background.R, background.G, background.B);
            background = ColorManagement.Mix(background, colors.Background, factor);
          }
          
          JetPopupMenuView.ColorSet.FillRectanglesThreeStopsFourColors(g, 
            colors.SelectionFillTop, colors.SelectionFillCenterTop, colors.SelectionFillCenterBottom,
            colors.SelectionFillBottom,
            Orientation.Vertical, RSelectionBody);
        }
        else
        {
          background = Item.IsGroupHeader ? colors.IconColumnRight : colors.Background;
          JetPopupMenuView.ColorSet.FillRectangles(g, background, RSelectionBody);
        }
      }

      if (!RIcon.Size.IsEmpty)
      {
        if (Item.Icon != null)
        {
          var iconName = Item.Icon;

          // Icons of items that have no actions and are not group headers are painted through an
          // effect id with a 0.5 factor instead of as they are.
          if (!Item.IsWithActions && !Item.IsGroupHeader)
            iconName = new Icons.EffectsOnIcons.EffectOnIconId(iconName, 0.5, System.Windows.Media.Colors.Transparent, 0.0);

          myThemedIconManager.Icons[iconName].PaintGdip(g, RIcon, RasterizationResolution.DeviceIndependent96dpi);
        }
      }

      // Items without actions get a foreground computed to contrast with the tracked background,
      // starting from DisabledText. Items with actions clear that override and choose Text or
      // SelectedText instead. The params are shared, so these values persist into later drawing
      // that uses them.
      if (!Item.IsWithActions)
        mySharedRenderParams.OverrideForegroundColor =
          ColorManagement.GetContastedForeground(background, colors.DisabledText, 0.45, 0.02, 0.66);
      else
      {
        mySharedRenderParams.OverrideForegroundColor = Color.Empty;
        mySharedRenderParams.NeutralForegroundColor = (flags & JetPopupMenuItemViewPresentationFlags.IsSelected) != 0
          ? colors.SelectedText
          : colors.Text;
      }

      mySharedRenderParams.ExpectedBackgroundColorHint = background;
      mySharedRenderParams.ExpectedBackgroundColorHintMode = ExpectedBackgroundColorHintMode.Basic;

      Item.DisplayName.Draw(g, RDisplayName, mySharedRenderParams);
      // Shortcut text is drawn only when layout gave it width.
      if (RShortcutText.Width > 0)
        Item.ShortcutText.Draw(g, RShortcutText, mySharedRenderParams);

      if (Item.TailGlyph != null && !RTailGlyph.IsCollapsed())
      {
        // A selected row shows the full-height hot separator in the border colour; an unselected
        // row shows the shorter cold one in the separator colour.
        if ((flags & JetPopupMenuItemViewPresentationFlags.IsSelected) != 0)
        {
          if (!RTailGlyphSeparatorHot.IsCollapsed())
            using (var myb = new SolidBrush(g.GetNearestColor(colors.SelectionBorder)))
              g.FillRectangle(myb, RTailGlyphSeparatorHot);
        }

        if ((flags & JetPopupMenuItemViewPresentationFlags.IsSelected) == 0)
        {
          if (!RTailGlyphSeparatorCold.IsCollapsed())
            using (var myb = new SolidBrush(g.GetNearestColor(colors.Separator)))
              g.FillRectangle(myb, RTailGlyphSeparatorCold);
        }

        // An expanded item highlights the area beside the separator. The glyph is painted last so
        // it stays on top.
        if ((flags & JetPopupMenuItemViewPresentationFlags.IsExpanded) != 0 && !RTailGlyphSeparatedSelectionBody.IsCollapsed())
          JetPopupMenuView.ColorSet.FillRectangles(g, colors.CheckedAndSelectedFillTop,
            colors.CheckedAndSelectedFillCenter, colors.CheckedAndSelectedFillBottom, Orientation.Vertical, RTailGlyphSeparatedSelectionBody);

        myThemedIconManager.Icons[Item.TailGlyph].PaintGdip(g, RTailGlyph, RasterizationResolution.DeviceIndependent96dpi);
      }
    }
  }
}
