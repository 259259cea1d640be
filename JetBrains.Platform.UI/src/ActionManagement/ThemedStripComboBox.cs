/*
 * A themed toolbar combo box: a ToolStrip host wraps a ComboBox subclass that paints both its
 * closed face and its drop-down items itself, taking its colors from a ColorTheme. The closed face
 * switches among normal, hovered and dropped-down looks, driven by DroppedDown and by a mouse-over
 * flag that mouse enter and leave events keep. Assigning a theme through ColorTheme goes to the
 * hosted control, which repaints.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using JetBrains.UI.Components.Theming;

namespace JetBrains.ActionManagement
{
  internal class ThemedStripComboBox : ToolStripControlHost, ICustomStripComboBox, IThemedStripItem
  {
    public ThemedStripComboBox(ColorTheme colorTheme)
      : base(new InternalCustomComboBox(colorTheme))
    {
      // Only the outer copy is set here; the ColorTheme property reads and writes the hosted
      // control's copy instead.
      myColorTheme = colorTheme;
    }

    public ComboBox ComboBox
    {
      // Both properties cast the hosted control, which the constructor always supplies as an
      // InternalCustomComboBox.
      get { return (ComboBox) Control; }
    }

    public ColorTheme ColorTheme
    {
      get { return ((InternalCustomComboBox) Control).ColorTheme; }
      set { ((InternalCustomComboBox) Control).ColorTheme = value; }
    }


    int ICustomStripComboBox.Width
    {
      get { return Width; }
      set { Width = value; }
    }

    private ColorTheme myColorTheme;

    private class InternalCustomComboBox : ComboBox
    {
      private ColorTheme myColorTheme;

      public InternalCustomComboBox(ColorTheme colorTheme)
        : base()
      {
        myColorTheme = colorTheme;
        DrawItem += OnDrawComboBoxItem;
        // Item height is the measured height of a sample string under no size limit plus 4 px of
        // padding, so a 15-px text height gives 19-px items.
        ItemHeight = MeasureItemTextCore("Xyj", new Size(Int32.MaxValue, Int32.MaxValue)).Height + 4;
        //visual style
        DrawMode = DrawMode.OwnerDrawFixed;
        // Together with the OwnerDrawFixed mode set just above, UserPaint routes the closed face
        // to OnPaint and the list items to OnDrawComboBoxItem at the fixed ItemHeight; double
        // buffering avoids flicker on repaint.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        // This flag selects the hover colors in OnPaint.
        MouseEnter += (s, e) => myIsMouseOver = true;
        MouseLeave += (s, e) => myIsMouseOver = false;
        // Closing the list moves focus to the parent, or to the combo itself when it has no
        // parent.
        DropDownClosed += (s, e) => (Parent ?? this).Focus();
      }

      public ColorTheme ColorTheme
      {
        get { return myColorTheme; }
        set
        {
          myColorTheme = value;
          // Invalidate makes the face repaint with the new theme's colors.
          Invalidate();
        }
      }

      private Color GetComboBoxBackground()
      {
        return myColorTheme.GetGDIColor(ThemeColor.ToolbarComboBoxBackground);
      }

      private Color GetComboBoxPressedForeground()
      {
        return myColorTheme.GetGDIColor(ThemeColor.ToolbarComboBoxCheckedForeground);
      }

      private Color GetComboBoxHoveredForeground()
      {
        return myColorTheme.GetGDIColor(ThemeColor.ToolbarComboBoxHoveredForeground);
      }


      private Color GetComboBoxHoveredBackground()
      {
        return myColorTheme.GetGDIColor(ThemeColor.ToolbarComboBoxHoveredBackground);
      }

      private Color GetComboBoxBorder()
      {
        return myColorTheme.GetGDIColor(ThemeColor.ToolbarComboBoxBorder);
      }
      private Color GetComboBoxHoveredBorder()
      {
        return myColorTheme.GetGDIColor(ThemeColor.ToolbarComboBoxHoveredBorder);
      }

      private Color GetComboBoxButtonPressedBorder()
      {
        return myColorTheme.GetGDIColor(ThemeColor.ToolbarComboBoxCheckedBorder);
      }
      private Color GetComboBoxButtonPressedBackground()
      {
        return myColorTheme.GetGDIColor(ThemeColor.ToolbarComboBoxCheckedBackground);
      }

      private Color GetItemHotLightBorder()
      {
        return myColorTheme.GetGDIColor(ThemeColor.ToolbarComboBoxItemSelectedBorder);
      }

      private Color GetItemHotLightBackground()
      {
        return myColorTheme.GetGDIColor(ThemeColor.ToolbarComboBoxItemSelectedBackground);
      }
      private Color GetItemHotLightForeground()
      {
        return myColorTheme.GetGDIColor(ThemeColor.ToolbarComboBoxItemSelectedForeground);
      }

      private Color GetItemForeground()
      {
        return myColorTheme.GetGDIColor(ThemeColor.ToolbarComboBoxPopupForeground);
      }

      private Color GetComboBoxForeground()
      {
        return myColorTheme.GetGDIColor(ThemeColor.ToolbarComboBoxForeground);
      }

      private Color GetDropDownBackground()
      {
        return myColorTheme.GetGDIColor(ThemeColor.ToolbarComboBoxPopupBackground);
      }


      const TextFormatFlags ItemTextFormatFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

      private Size MeasureItemTextCore(int index, Size proposedSize)
      {
        return MeasureItemTextCore(GetItemText(Items[index]), proposedSize);
      }

      private Size MeasureItemTextCore(string text, Size proposedSize)
      {
        // Measures with default flags rather than ItemTextFormatFlags, so no ellipsis or
        // single-line limit applies.
        var size = TextRenderer.MeasureText(text, Font, proposedSize, TextFormatFlags.Default);
        return size;
      }


      private void OnDrawComboBoxItem(object sender, DrawItemEventArgs e)
      {
        // Index is -1 when there is no item to draw, for example with an empty list.
        if (e.Index == -1)
          return;

        var item = Items[e.Index];
        e.Graphics.FillRectangle(new SolidBrush(GetDropDownBackground()), e.Bounds);
        // An item is highlighted when it has focus, is selected or is hot; it then gets a
        // highlight box inset by 1 px on each side.
        var enabled = ((e.State & DrawItemState.Focus) == DrawItemState.Focus) || ((e.State & DrawItemState.Selected) == DrawItemState.Selected) || ((e.State & DrawItemState.HotLight) == DrawItemState.HotLight);
        if (enabled)
        {
          var rect = new Rectangle(e.Bounds.X + 1, e.Bounds.Y + 1, e.Bounds.Width - 2, e.Bounds.Height - 2);
          e.Graphics.FillRectangle(new SolidBrush(GetItemHotLightBackground()), rect);
          e.Graphics.DrawRectangle(new Pen(GetItemHotLightBorder(), 1), rect);
        }

        e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // Disabled items get grayed text over the plain or highlighted background and skip the
        // normal text draw.
        if (((e.State & DrawItemState.Disabled) == DrawItemState.Disabled))
        {
          ControlPaint.DrawStringDisabled(e.Graphics, GetItemText(item), e.Font, GetItemForeground(), e.Bounds, ItemTextFormatFlags);
          return;
        }

        var foreground = enabled ? GetItemHotLightForeground() : GetItemForeground();
        TextRenderer.DrawText(e.Graphics, GetItemText(item), e.Font, e.Bounds, foreground, ItemTextFormatFlags);
      }

      protected override void OnPaint(PaintEventArgs e)
      {
        Brush backBrush;
        Brush buttonBrush;
        Pen borderPen;
        Pen dropDownPen;
        Color fore;
        // Hover and drop-down states mix: hovered while open gives the hovered background with
        // pressed button, border and text colors, while open without hover keeps the normal
        // background. In the normal state the button shares the background brush and its outline
        // pen is transparent.
        if (DroppedDown || myIsMouseOver)
        {
          backBrush = new SolidBrush(myIsMouseOver ? GetComboBoxHoveredBackground() : GetComboBoxBackground());
          buttonBrush = new SolidBrush(DroppedDown ? GetComboBoxButtonPressedBackground() : GetComboBoxHoveredBackground());
          borderPen = dropDownPen = new Pen(DroppedDown ? GetComboBoxButtonPressedBorder() : GetComboBoxHoveredBorder());
          fore = DroppedDown ? GetComboBoxPressedForeground() : GetComboBoxHoveredForeground();
        }
        else
        {
          backBrush = buttonBrush = new SolidBrush(GetComboBoxBackground());        
          borderPen = new Pen(GetComboBoxBorder());
          dropDownPen = new Pen(Color.Transparent, 1);
          fore = GetComboBoxForeground();
        }
        e.Graphics.FillRectangle(backBrush, e.ClipRectangle);

        // The button strip starts 14 px from the right edge, is 13 px wide and 1 px shorter than
        // the control; for a 100-px-wide control it spans x = 86 to 98.
        var btnRect = new Rectangle(ClientRectangle.X + ClientRectangle.Width - WidthDropDownButton, ClientRectangle.Y, 13, ClientRectangle.Height - 1);
        e.Graphics.FillRectangle(buttonBrush, btnRect);
        e.Graphics.DrawRectangle(borderPen, new Rectangle(ClientRectangle.X, ClientRectangle.Y, ClientRectangle.Width - 1, ClientRectangle.Height - 1));
        // A zero-alpha pen marks the normal state, in which the button gets no outline.
        if (dropDownPen.Color.A != 0)
          e.Graphics.DrawRectangle(dropDownPen, btnRect);

        var sm = e.Graphics.SmoothingMode;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

        //dropdown glyph
        const int glyphWidth = 6;
        const int glyphHeight = 3;
        // Centers the glyph in the button with integer division: for width 100, gx = 100 - (14 +
        // 6) / 2 = 90, and for height 21, gy = (21 - 3) / 2 = 9.
        int gx = ClientRectangle.X + ClientRectangle.Width - (WidthDropDownButton + glyphWidth) / 2;
        int gy = ClientRectangle.Y + (ClientRectangle.Height - glyphHeight) / 2;
        // The glyph is drawn at the origin after translating, and the translation is undone
        // afterwards so the text below uses untranslated coordinates.
        e.Graphics.TranslateTransform(gx, gy);
        // The points form a downward-pointing triangle 6 px wide and 3 px tall.
        e.Graphics.FillPolygon
          (
            new SolidBrush(fore),
            new Point[]
              {
                new Point(0, 0),
                new Point(glyphWidth, 0),
                new Point(glyphWidth/2, glyphHeight),
                new Point(0, 0)
              }
          );
        e.Graphics.TranslateTransform(-gx, -gy);

        // Restores the smoothing mode saved before the glyph was drawn.
        e.Graphics.SmoothingMode = sm;

        //item
        var rect = new Rectangle(ClientRectangle.X + 1, ClientRectangle.Y + 1, ClientRectangle.Width - 17, ClientRectangle.Height - 2);
        // Text is clipped to the area left of the button, inset by 1 px, so long text ends in an
        // ellipsis instead of running under the button.
        e.Graphics.SetClip(rect);

        e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // With no selected item nothing more is drawn, so the face shows only background, border
        // and glyph.
        if (SelectedItem != null)
        {
          // A disabled combo draws grayed text in the current foreground color.
          if (!Enabled)
          {
            ControlPaint.DrawStringDisabled(e.Graphics, GetItemText(SelectedItem), Font, fore, rect, ItemTextFormatFlags);
            return;
          }
          TextRenderer.DrawText(e.Graphics, GetItemText(SelectedItem), Font, rect, fore, ItemTextFormatFlags);
        }
      }

      const int WidthDropDownButton = 14;
      private bool myIsMouseOver;
    }
  }
}
