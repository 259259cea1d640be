/*
 * Draws a check box as a flat toggle button with a centered image, and shows a tooltip once the
 * mouse has hovered over it. OnPaint picks a background fill from the Checked state and from a
 * hover flag that the mouse enter and leave handlers keep, then draws the border and the image.
 * The first mouse move after entering starts a hover timer, created on first use. When that timer
 * fires it calls UpdateTooltip, which places the tooltip just below the cursor and keeps it on the
 * screen. Leaving the control cancels the timer, hides the tooltip and lets the next move start
 * the timer again.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using JetBrains.Util;

namespace JetBrains.CommonControls
{
  internal class CheckButton : CheckBox
  {
    private MouseHoverTimer myMouseHoverTimer;
    /// <summary>
    /// Supplies every gradient, highlight and border color used by the fill and border painting
    /// below.
    /// </summary>
    private readonly ProfessionalColorTable myColorTable = new VsSpecialColorTable();
    private readonly ToolTip myToolTip = new ToolTip();

    /// <summary>
    /// Initializes a new instance of the <see cref="CheckButton"/> class.
    /// </summary>
    public CheckButton()
    {
      // Button appearance plus flat style make the check box behave as a toggle button; what it
      // looks like comes entirely from OnPaint, which does not call the base painting.
      Appearance = Appearance.Button;
      FlatStyle = FlatStyle.Flat;
    }

    /// <summary>
    /// True between mouse enter and mouse leave; it selects the hover painting in OnPaint and
    /// RenderContent.
    /// </summary>
    private bool myMouseIsOver;

    #region ToolTipText

    private string myToolTipText;
    public string ToolTipText
    {
      get { return myToolTipText; }
      // Runs UpdateTooltip at once, so a change hides any tooltip already shown and, for non-empty
      // text, shows the new text at the current cursor position.
      set { myToolTipText = value;
            UpdateTooltip();
      }
    }

    #endregion

    private ProfessionalColorTable ColorTable
    {
      get { return myColorTable; }
    }

    /// <summary>
    /// When true, each fill uses one solid highlight color instead of a vertical gradient; this
    /// happens when the color table asks for system colors or when visual styles are off.
    /// </summary>
    private bool UseSystemColors
    {
      get
      {
        return (ColorTable.UseSystemColors || !ToolStripManager.VisualStylesEnabled);
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (myMouseHoverTimer != null)
        myMouseHoverTimer.Dispose();

      myToolTip.Dispose();

      base.Dispose(disposing);
    }


    /// <summary>
    /// Created on first use, so a button that never gets a mouse move outside design mode never
    /// owns a timer; Dispose and OnMouseLeave check the field for null for that reason.
    /// </summary>
    private MouseHoverTimer MouseHoverTimer
    {
      get
      {
        if (myMouseHoverTimer == null)
          myMouseHoverTimer = new MouseHoverTimer();
        return myMouseHoverTimer;
      }
    }

    /// <summary>
    /// Left empty because OnPaint fills the whole client area with BackColor itself.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      using (Brush brush = new SolidBrush(BackColor))
        e.Graphics.FillRectangle(brush, ClientRectangle);

      Rectangle rect = DeflateRect(ClientRectangle, Padding);

      var g = e.Graphics;

      // Checked and hovered uses the pressed fill, checked alone uses the checked fill, and
      // hovered alone uses the selected fill; an unchecked button without the mouse over it shows
      // only BackColor.
      if (Checked)
      {
        if (myMouseIsOver)
          RenderPressedButtonFill(g, rect);
        else
          RenderCheckedButtonFill(g, rect);
      }
      else if (myMouseIsOver)
      {
        RenderSelectedButtonFill(g, rect);
      }

      RenderContent(g, rect);
    }

    private void RenderContent(Graphics g, Rectangle bounds)
    {
      if (Checked || myMouseIsOver)
      {
        // One pixel is taken off the width and the height because a GDI+ rectangle outline covers
        // one more pixel than its size; this keeps the border inside bounds.
        using (Pen borderPen = new Pen(ColorTable.ButtonSelectedBorder))
          g.DrawRectangle(borderPen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
      }

      // Centers the image without scaling it: for a 24-pixel-wide area and a 16-pixel-wide image,
      // the left edge is bounds.Left + 4. Image must be set, because its size is read here.
      Rectangle imageBounds = new Rectangle(
        bounds.Left + (bounds.Width - Image.Width) / 2,
        bounds.Top + (bounds.Height - Image.Height) / 2,
        Image.Width,
        Image.Height);

      g.DrawImageUnscaled(Image, imageBounds);
    }

    internal void UpdateTooltip()
    {
      // Any tooltip is hidden and deactivated first, so empty text, or no current cursor, leaves
      // no tooltip shown.
      myToolTip.Hide(this);
      myToolTip.Active = false;

      if (!string.IsNullOrEmpty(myToolTipText))
      {
        Point toolTipPosition = Cursor.Position;
        Cursor cursor = Cursor.Current;
        if (cursor != null)
        {
          // Moves the point from the cursor's hot spot to below the cursor image: with a
          // 32-pixel-high cursor and a hot spot Y of 0, the tooltip appears 32 pixels lower.
          toolTipPosition.Y += Cursor.Size.Height - cursor.HotSpot.Y;
          // A 1x1 rectangle stands for the point so it can be kept on the screen that contains it;
          // Show then gets the result converted to client coordinates.
          Rectangle constrainedBounds = ConstrainToScreenBounds(new Rectangle(toolTipPosition, new Size(1, 1)));
          toolTipPosition = constrainedBounds.Location;

          myToolTip.Active = true;
          myToolTip.Show(ToolTipText, this, PointToClient(toolTipPosition));
        }
      }
    }

    protected override void OnMouseEnter(EventArgs eventargs)
    {
      myMouseIsOver = true;
      base.OnMouseEnter(eventargs);

      Invalidate();
    }

    /// <summary>
    /// Makes the hover timer start only once per stay over the control; OnMouseLeave resets it.
    /// </summary>
    private bool myMouseHoverStarted;

    protected override void OnMouseMove(MouseEventArgs mevent)
    {
      if (!DesignMode)
      {
        if (!myMouseHoverStarted)
        {
          MouseHoverTimer.Start(this);
          myMouseHoverStarted = true;
        }
      }

      base.OnMouseMove(mevent);
    }

    protected override void OnMouseLeave(EventArgs eventargs)
    {
      myMouseIsOver = false;
      // When no timer was ever created, no hover was started, so there is nothing to cancel or
      // hide.
      if (!DesignMode && myMouseHoverTimer != null)
      {
        myMouseHoverTimer.Cancel(this);
        myToolTip.Hide(this);
        myToolTip.Active = false;
        myMouseHoverStarted = false;
      }

      base.OnMouseLeave(eventargs);

      Invalidate();
    }

    private void RenderCheckedButtonFill(Graphics g, Rectangle bounds)
    {
      // Empty areas are skipped because LinearGradientBrush rejects a rectangle with zero width or
      // height.
      if (bounds.Width == 0 || bounds.Height == 0)
        return;

      if (!UseSystemColors)
      {
        using (Brush backgroundBrush = new LinearGradientBrush(
          bounds,
          ColorTable.ButtonCheckedGradientBegin,
          ColorTable.ButtonCheckedGradientEnd,
          LinearGradientMode.Vertical))
          g.FillRectangle(backgroundBrush, bounds);
      }
      else
      {
        using (Brush backgroundBrush = new SolidBrush(ColorTable.ButtonCheckedHighlight))
          g.FillRectangle(backgroundBrush, bounds);
      }
    }

    /// <summary>
    /// Same steps as the checked fill, using the selected-state colors.
    /// </summary>
    private void RenderSelectedButtonFill(Graphics g, Rectangle bounds)
    {
      if (bounds.Width == 0 || bounds.Height == 0)
        return;

      if (!UseSystemColors)
      {
        using (Brush backgroundBrush = new LinearGradientBrush(
          bounds,
          ColorTable.ButtonSelectedGradientBegin,
          ColorTable.ButtonSelectedGradientEnd,
          LinearGradientMode.Vertical))
          g.FillRectangle(backgroundBrush, bounds);
      }
      else
      {
        using (Brush backgroundBrush = new SolidBrush(ColorTable.ButtonSelectedHighlight))
          g.FillRectangle(backgroundBrush, bounds);
      }
    }

    /// <summary>
    /// Same steps as the checked fill, using the pressed-state colors.
    /// </summary>
    private void RenderPressedButtonFill(Graphics g, Rectangle bounds)
    {
      if (bounds.Width == 0 || bounds.Height == 0)
        return;

      if (!UseSystemColors)
      {
        using (Brush backgroundBrush = new LinearGradientBrush(
          bounds,
        ColorTable.ButtonPressedGradientBegin,
        ColorTable.ButtonPressedGradientEnd,
        LinearGradientMode.Vertical))
          g.FillRectangle(backgroundBrush, bounds);
      }
      else
      {
        using (Brush backgroundBrush = new SolidBrush(ColorTable.ButtonPressedHighlight))
          g.FillRectangle(backgroundBrush, bounds);
      }
    }

    /// <summary>
    /// Shrinks rect by the padding on each side: (0, 0, 24, 24) with a padding of 2 all round
    /// becomes (2, 2, 20, 20).
    /// </summary>
    private static Rectangle DeflateRect(Rectangle rect, Padding padding)
    {
      rect.X += padding.Left;
      rect.Y += padding.Top;
      rect.Width -= padding.Horizontal;
      rect.Height -= padding.Vertical;
      return rect;
    }

    private static Rectangle ConstrainToScreenBounds(Rectangle bounds)
    {
      return ConstrainToBounds(Screen.FromRectangle(bounds).Bounds, bounds);
    }

    /// <summary>
    /// Returns bounds unchanged when they already fit. Otherwise the size is capped at two pixels
    /// less than the container, and the rectangle is shifted back inside along each axis that
    /// overflows.
    /// </summary>
    private static Rectangle ConstrainToBounds(Rectangle constrainingBounds, Rectangle bounds)
    {
      if (!constrainingBounds.Contains(bounds))
      {
        bounds.Size = new Size(
          Math.Min(constrainingBounds.Width - 2, bounds.Width),
          Math.Min(constrainingBounds.Height - 2, bounds.Height));

        if (bounds.Right > constrainingBounds.Right)
          bounds.X = constrainingBounds.Right - bounds.Width;
        else if (bounds.Left < constrainingBounds.Left)
          bounds.X = constrainingBounds.Left;

        // The bottom edge is pulled one extra pixel inside: a 1x1 rectangle at Y 1090, on a screen
        // whose Bottom is 1080, moves to Y 1078.
        if (bounds.Bottom > constrainingBounds.Bottom)
          bounds.Y = constrainingBounds.Bottom - 1 - bounds.Height;
        else if (bounds.Top < constrainingBounds.Top)
          bounds.Y = constrainingBounds.Top;
      }

      return bounds;
    }
  }
}
