/*
 * Customizes WinForms tool-strip painting on top of the professional renderer. Check marks fall
 * back to a themed bitmap when an item has no image of its own, split buttons get their own
 * background, and arrows are drawn black or white to suit the strip colour. The split-button path
 * picks a fill from the button's state (main part pressed, whole item pressed, or a checked or
 * indeterminate ActionStripSplitButton), then draws the hover splitter and the down arrow. The
 * private fill helpers share one rule: gradients from the colour table, or a solid highlight
 * colour when UseSystemColors is true. The icon manager is set once by the constructor and read
 * only when painting checks.
 */
namespace JetBrains.CommonControls
{
  using System.Drawing;
  using System.Windows.Forms;

  using JetBrains.UI.ActionSystem.ActionBar;
  using JetBrains.UI.Icons;
  using JetBrains.UI.Resources;

  /// <summary>
  /// Enhanced <see cref="ToolStripProfessionalRenderer"/> that draws a themed check mark
  /// for items without an image and supports <see cref="ToolStripSplitButton"/>s
  /// with <see langword="true"/> <see cref="ToolStripSplitButton.ButtonPressed"/> values
  /// and checked <see cref="ActionStripSplitButton"/>s.
  /// </summary>
  public class ToolStripProfessionalRendererEx : ToolStripProfessionalRenderer
  {
    /// <summary>
    /// Supplies the check-mark bitmap used by OnRenderItemCheck; set by every constructor.
    /// </summary>
    private readonly IThemedIconManager myIconManager;

    public ToolStripProfessionalRendererEx(ProfessionalColorTable professionalColorTable, IThemedIconManager themedIconManager)
      : base(professionalColorTable)
    {
      myIconManager = themedIconManager;
    }

    [System.Obsolete]
    public ToolStripProfessionalRendererEx(ProfessionalColorTable professionalColorTable)
      : base(professionalColorTable)
    {
      // Resolves the icon manager through a global component lookup instead of taking it as an
      // argument.
      myIconManager = JetBrains.Application.PlatformObsoleteStatics.Instance.GetComponent<IThemedIconManager>();
    }

    /// <summary>
    /// Parameterless variant: the base renderer uses its default colour table, and the icon manager
    /// is resolved as in the constructor above.
    /// </summary>
    [System.Obsolete]
    public ToolStripProfessionalRendererEx()
    {
      myIconManager = JetBrains.Application.PlatformObsoleteStatics.Instance.GetComponent<IThemedIconManager>();
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
      // Only imageless items get the themed check; an item with its own image keeps the base
      // behaviour.
      if(e.Item.Image == null)
      {
        Bitmap bitmap = myIconManager.Icons[CommonThemedIcons.MenuItemCheck.Id].CurrentGdipBitmap96;
        // The event args are rebuilt because the image can only be passed in at construction. The
        // graphics, item and image rectangle are kept, so the base draws the check in the same
        // place.
        e = new ToolStripItemImageRenderEventArgs(e.Graphics, e.Item, bitmap, e.ImageRectangle);
      }
      base.OnRenderItemCheck(e);
    }

    /// <summary>
    /// Raises the <see cref="ToolStripRenderer.RenderSplitButtonBackground"/>
    /// event.
    /// </summary>
    /// <param name="e">Contains event data.</param>
    protected override void OnRenderSplitButtonBackground(ToolStripItemRenderEventArgs e)
    {
      // Items that are not split buttons fall back to the base plain-button background.
      ToolStripSplitButton button = e.Item as ToolStripSplitButton;
      if(button == null)
      {
        //Normally we'll never get here because this renderer and its
        //base do not perform any magic until an item is checkable
        //and the rest of the code paths do nothing but call correspondent
        //event handlers but anyway...
        base.OnRenderButtonBackground(e);
        return;
      }

      Graphics g = e.Graphics;
      // Item-local coordinates: the origin to the full button size.
      Rectangle bounds = new Rectangle(Point.Empty, button.Size);
      // The item counts as hot when the whole item (Pressed/Selected) or only its main part
      // (ButtonPressed/ButtonSelected) is pressed or hovered.
      bool renderHotBorder = button.Pressed || button.ButtonPressed || button.Selected || button.ButtonSelected;

      if(renderHotBorder)
      {
        // Paints the whole-item fill and border first; the part-specific fills below paint over
        // it.
        RenderItemInternal(e, true);
      }

      if(button.ButtonPressed)
      {
        Rectangle pressedBounds = button.ButtonBounds;
        // Trims one pixel from the top, the bottom and the outer edge (left for left-to-right,
        // right for right-to-left), leaving the splitter side untouched, so the hot border drawn
        // above stays visible around the pressed fill.
        Padding inflationPadding = button.RightToLeft == RightToLeft.Yes ?
          new Padding(0, 1, 1, 1) : new Padding(1, 1, 0, 1);
        pressedBounds = DeflateRect(pressedBounds, inflationPadding);
        RenderPressedButtonFill(g, pressedBounds);
      }
      else if(button.Pressed)
      {
        // Whole item pressed, such as with its drop-down open: the full bounds get the
        // menu-pressed gradient and a menu border.
        RenderPressedGradient(e.Graphics, bounds);
      }
      else
      {
        ActionStripSplitButton asplitButton = button as ActionStripSplitButton;
        // A checked or indeterminate action split button shows a checked look on its main part,
        // but only when neither part is pressed.
        if(asplitButton != null && asplitButton.CheckState != CheckState.Unchecked)
        {
          Rectangle checkBounds = button.ButtonBounds;

          // Hovering over a checked button uses the pressed fill, so the hover still differs from
          // the plain checked state.
          if(button.Selected)
            RenderPressedButtonFill(g, checkBounds);
          else
            RenderCheckedButtonFill(g, checkBounds);

          using(Pen pen = new Pen(ColorTable.ButtonSelectedBorder))
          {
            g.DrawRectangle(pen,
              checkBounds.X, checkBounds.Y, checkBounds.Width, checkBounds.Height - 1);
          }
        }
      }

      Rectangle ddButtonBounds = button.DropDownButtonBounds;

      //Draw border over entire button if we're hovering
      if(renderHotBorder && !button.Pressed)
      {
        // While hot, and unless the drop-down is open, the splitter strip between the two parts is
        // filled with the border colour.
        using(Brush brush = new SolidBrush(ColorTable.ButtonSelectedBorder))
          g.FillRectangle(brush, button.SplitterBounds);
      }

      // The arrow is drawn last, over any fill, inside the drop-down part. DrawArrow goes through
      // OnRenderArrow, which replaces the SeparatorDark colour given here.
      DrawArrow(new ToolStripArrowRenderEventArgs(
        g, button, ddButtonBounds, ColorTable.SeparatorDark, ArrowDirection.Down));
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
      // GetBrightness returns HSL lightness from 0 to 1. A light strip (above 0.5) gets a black
      // arrow, a dark one a white arrow.
      e.ArrowColor = ColorTable.ToolStripGradientMiddle.GetBrightness() > 0.5 ?
                     Color.Black : Color.White;

      base.OnRenderArrow(e);
    }

    /// <summary>
    /// Shrinks the rectangle by the padding. For example, (0,0,20,22) with padding (1,1,0,1)
    /// becomes X 1, Y 1, width 20−1=19 and height 22−2=20.
    /// </summary>
    private static Rectangle DeflateRect(Rectangle rect, Padding padding)
    {
      rect.X += padding.Left;
      rect.Y += padding.Top;
      rect.Width -= padding.Horizontal;
      rect.Height -= padding.Vertical;
      return rect;
    }

    private void RenderPressedGradient(Graphics g, Rectangle bounds)
    {
      // Zero-sized bounds are skipped, because a linear gradient brush cannot be built on an empty
      // rectangle.
      if(bounds.Width == 0 || bounds.Height == 0)
        return;

      using(Brush brush = new System.Drawing.Drawing2D.LinearGradientBrush(
        bounds, ColorTable.MenuItemPressedGradientBegin,
        ColorTable.MenuItemPressedGradientEnd, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
      {
        g.FillRectangle(brush, bounds);
      }

      // Width and height are reduced by one because DrawRectangle draws one pixel past them; this
      // keeps the right and bottom lines inside the bounds.
      using(Pen pen = new Pen(ColorTable.MenuBorder))
        g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
    }

    /// <summary>
    /// Contents in this method was copied as-is from
    /// <see cref="ToolStripProfessionalRenderer"/>.
    /// </summary>
    private void RenderCheckedButtonFill(Graphics g, Rectangle bounds)
    {
      if(bounds.Width == 0 || bounds.Height == 0)
        return;

      // See UseSystemColors: when it is true, a solid highlight colour replaces the gradient.
      if(!UseSystemColors)
      {
        using(Brush brush = new System.Drawing.Drawing2D.LinearGradientBrush(
          bounds, ColorTable.ButtonCheckedGradientBegin,
          ColorTable.ButtonCheckedGradientEnd, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
        {
          g.FillRectangle(brush, bounds);
        }
      }
      else
      {
        using(Brush brush = new SolidBrush(ColorTable.ButtonCheckedHighlight))
          g.FillRectangle(brush, bounds);
      }
    }

    /// <summary>
    /// Contents in this method was copied as-is from
    /// <see cref="ToolStripProfessionalRenderer"/>.
    /// </summary>
    private void RenderPressedButtonFill(Graphics g, Rectangle bounds)
    {
      if(bounds.Width == 0 || bounds.Height == 0)
        return;

      if(!UseSystemColors)
      {
        using(Brush brush = new System.Drawing.Drawing2D.LinearGradientBrush(
          bounds, ColorTable.ButtonPressedGradientBegin,
          ColorTable.ButtonPressedGradientEnd, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
        {
          g.FillRectangle(brush, bounds);
        }
      }
      else
      {
        using(Brush brush = new SolidBrush(ColorTable.ButtonPressedHighlight))
          g.FillRectangle(brush, bounds);
      }
    }

    /// <summary>
    /// Very close (but not fully equal) copy of the item rendering in <see cref="ToolStripProfessionalRenderer"/>.
    /// </summary>
    private void RenderItemInternal(ToolStripItemRenderEventArgs e, bool useHotBorder)
    {
      Graphics g = e.Graphics;
      ToolStripItem Item = e.Item;

      // Item-local coordinates covering the whole item.
      Rectangle bounds = new Rectangle(Point.Empty, Item.Size);

      bool individualBorder = false;
      // Pressed takes priority over Selected. Only these two states can get a border, and only
      // when useHotBorder is true.
      if(Item.Pressed)
      {
        RenderPressedButtonFill(g, bounds);
        individualBorder = useHotBorder;
      }
      else if(Item.Selected)
      {
        RenderSelectedButtonFill(g, bounds);
        individualBorder = useHotBorder;
      }
      else if(!ReferenceEquals(Item.Owner, null) && Item.BackColor != Item.Owner.BackColor)
      {
        // Neither pressed nor selected: a custom BackColor is painted only when it differs from
        // the owner's, so otherwise the strip background shows through.
        using(SolidBrush brush = new SolidBrush(Item.BackColor))
          g.FillRectangle(brush, bounds);
      }

      if(individualBorder)
      {
        using(Pen pen = new Pen(ColorTable.ButtonSelectedBorder))
        {
          g.DrawRectangle(pen,
            bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
        }
      }
    }

    /// <summary>
    /// Contents in this method was copied as-is from
    /// <see cref="ToolStripProfessionalRenderer"/>.
    /// </summary>
    private void RenderSelectedButtonFill(Graphics g, Rectangle bounds)
    {
      if(bounds.Width == 0 || bounds.Height == 0)
        return;

      if(!UseSystemColors)
      {
        using(Brush brush = new System.Drawing.Drawing2D.LinearGradientBrush(
          bounds, ColorTable.ButtonSelectedGradientBegin,
          ColorTable.ButtonSelectedGradientEnd, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
        {
          g.FillRectangle(brush, bounds);
        }
      }
      else
      {
        using(Brush brush = new SolidBrush(ColorTable.ButtonSelectedHighlight))
          g.FillRectangle(brush, bounds);
      }
    }

    private bool UseSystemColors
    {
      get
      {
        // System colours are also used when visual styles are off, even if the colour table does
        // not ask for them.
        return ColorTable.UseSystemColors || !ToolStripManager.VisualStylesEnabled;
      }
    }
  }
}
