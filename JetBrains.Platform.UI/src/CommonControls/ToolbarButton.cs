/*
 * Provides a small owner-drawn button that shows an image and raises Click itself. The mouse
 * handlers track two flags: hot while the pointer is over the client area, and pressed while the
 * left button is held. Changes to these flags trigger repaints, and OnPaint uses them to choose
 * the highlight strength and the image offset. A click fires only when the left button is released
 * over the button after being pressed on it.
 */
using System;
using JetBrains.UI.CommonControls;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Imaging;

namespace JetBrains.CommonControls
{
  [DefaultEvent("Click")]
  public class ToolbarButton : SafeUserControl
  {
    Image myImage;
    bool myIsHot;
    bool myIsPressed;

    public Image Image
    {
      get { return myImage; }
      set
      {
        myImage = value;
        Invalidate();
      }
    }

    public ToolbarButton()
    {
      // Standard click handling is switched off, so Click comes only from OnMouseUp, and the
      // control cannot be selected.
      SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.DoubleBuffer, true);
      SetStyle(ControlStyles.UserMouse, true);
      SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable, false);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      // The frame is built from the client area, so a partial repaint does not move it. It is one
      // pixel smaller because DrawRectangle adds a pixel.
      Rectangle rect = new Rectangle(
        ClientRectangle.X, ClientRectangle.Y, ClientRectangle.Width - 1, ClientRectangle.Height - 1);

      if (myIsHot || myIsPressed)
      {
        // The highlight alpha is 200 while the button is pressed with the pointer inside, and 128
        // for hover alone or for a press dragged outside.
        Color backColor = Color.FromArgb(
          myIsPressed && myIsHot ? 200 : 128,
          SystemColors.Highlight);
        using (Brush backgroundBrush = new SolidBrush(backColor))
          e.Graphics.FillRectangle(backgroundBrush, e.ClipRectangle);

        using (Brush borderBrush = new SolidBrush(SystemColors.Highlight))
        using (Pen borderPen = new Pen(borderBrush))
          e.Graphics.DrawRectangle(borderPen, rect);
      }

      if (myImage != null)
      {
        // Centres the image. For a 20 by 20 client area and a 16 by 16 image the offset is (2, 2),
        // or (3, 3) while pressed, so the image looks pushed in.
        Size offsetSize = ClientSize - myImage.Size;
        Point offsetPoint = new Point(
          offsetSize.Width / 2, offsetSize.Height / 2);
        if (myIsPressed && myIsHot)
          offsetPoint += new Size(1, 1);

        if (!Enabled)
        {
          // A disabled button draws its image through a 0.2 gamma adjustment instead of drawing it
          // unchanged.
          ImageAttributes attribs = new ImageAttributes();
          attribs.SetGamma(0.2f);

          e.Graphics.DrawImage(
            myImage,
            new Rectangle(offsetPoint, myImage.Size),
            0, 0, myImage.Width, myImage.Height,
            GraphicsUnit.Pixel,
            attribs);
        }
        else
        {
          e.Graphics.DrawImageUnscaled(myImage, offsetPoint);
        }
      }

      // Resolve chicken and egg problem: WPF user control dialog can't blend
      // properly using the custom implementation if child controls are not actually
      // _drawn_ (i.e. white-colored output). Solution: forcefully draw black border.
      if (DesignMode)
      {
        e.Graphics.DrawRectangle(Pens.Black, rect);
      }
    }

    protected override Size DefaultSize
    {
      get { return new Size(20, 20); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);

      if (e.Button == MouseButtons.Left)
      {
        // Capturing the mouse keeps move and up events coming when the pointer leaves while the
        // button is held, so the hot flag can follow it and the release is seen.
        Capture = true;
        myIsPressed = true;
        Invalidate();
      }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);

      if (e.Button == MouseButtons.Left)
      {
        Capture = false;
        bool wasPressed = myIsPressed;
        myIsPressed = false;
        Invalidate();

        // Needs both the earlier press and a release point inside the client area; releasing
        // outside cancels the click.
        if (wasPressed && myIsHot)
        {
          if (ClientRectangle.Contains(e.X, e.Y))
            OnClick(EventArgs.Empty);
        }
      }
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
      base.OnEnabledChanged(e);
      // Repaints so the image switches between normal and gamma-adjusted drawing.
      Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
      base.OnMouseLeave(e);
      
      if (myIsHot)
      {
        LeaveControlArea();
      }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);

      if (ClientRectangle.Contains(e.X, e.Y))
      {
        if (!myIsHot)
        {
          myIsHot = true;
          if (Enabled)
            Invalidate();
        }
      }
      else if (myIsHot)
      {
        LeaveControlArea();
      }
    }

    /// <summary>
    /// Clears the hover state and, like OnMouseMove, repaints only when the control is enabled.
    /// </summary>
    private void LeaveControlArea()
    {
      myIsHot = false;
      if (Enabled)
        Invalidate();
    }
  }
}
