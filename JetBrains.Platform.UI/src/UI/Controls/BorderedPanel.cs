/*
 * A table layout panel that paints its own background: a border of per-side width in BorderColor,
 * and FillColor over the rest of the client area. It uses opaque user painting without double
 * buffering. Each setter invalidates the panel so a change shows at once, and BorderWidth also
 * requests a new layout.
 */
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.UI.CommonControls;
using JetBrains.Util;
using JetBrains.Util.dataStructures;

namespace JetBrains.UI.Controls
{
	public class BorderedPanel : SafeTableLayoutPanel
	{
    public BorderedPanel()
		{
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      Margin = new Padding(0);

      BorderStyle = BorderStyle.None;
      Dock = DockStyle.Fill;
      // Opaque and AllPaintingInWmPaint stop the background from being erased, so OnPaint must
      // cover the whole client area itself.
      SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, false);
      SetStyle(ControlStyles.ContainerControl | ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
		}

    public BorderedPanel([NotNull] Control child) : this()
    {
      if (child == null) throw new System.ArgumentNullException("child");

      Controls.Add(child);
    }

    private Padding myBorderWidth = new Padding(1);
    private Color myColorBorder = SystemColors.ControlDark;
    private Color myColorFill = SystemColors.Window;

    public Color BorderColor
    {
      get { return myColorBorder; }
      set
      {
        myColorBorder = value;
        Invalidate();
      }
    }

    public Padding BorderWidth
    {
      get { return myBorderWidth; }
      set
      {
        myBorderWidth = value;

        PerformLayout();
        Invalidate();
      }
    }

    public Color FillColor
    {
      get { return myColorFill; }
      set
      {
        myColorFill = value;
        Invalidate();
      }
    }

    /// <summary>
    /// Handles the OnPaint event.
    /// </summary>
    /// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
    protected override void OnPaint(PaintEventArgs e)
    {
      // Rects.Dock takes rect by reference, and the final fill uses whatever rect is left after
      // the borders, so the two parts cover the client area between them.
      var rect = ClientRectangle;
      using (var brush = new SolidBrush(BorderColor))
      {
        // A side with zero or negative width draws no strip.
        if (BorderWidth.Left > 0) e.Graphics.FillRectangle(brush, Rects.Dock(ref rect, DockStyle.Left, BorderWidth.Left));
        if (BorderWidth.Top > 0) e.Graphics.FillRectangle(brush, Rects.Dock(ref rect, DockStyle.Top, BorderWidth.Top));
        if (BorderWidth.Right > 0) e.Graphics.FillRectangle(brush, Rects.Dock(ref rect, DockStyle.Right, BorderWidth.Right));
        if (BorderWidth.Bottom > 0) e.Graphics.FillRectangle(brush, Rects.Dock(ref rect, DockStyle.Bottom, BorderWidth.Bottom));
      }

      using (var brush = new SolidBrush(FillColor))
      {
        e.Graphics.FillRectangle(brush, rect);
      }
    }
	}
}
