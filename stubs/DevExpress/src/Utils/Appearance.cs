// Stand-in for DevExpress Utils' appearance objects (the product is not to be had here): colours and font of one
// painted element, with the "use" flags that tell which of them are set.
using System.Drawing;
using DevExpress.Utils.Drawing;

namespace DevExpress.Utils
{
  public class AppearanceOptions
  {
    public bool UseBackColor { get; set; }
    public bool UseForeColor { get; set; }
    public bool UseFont { get; set; }
  }

  public class AppearanceObject
  {
    private readonly AppearanceOptions myOptions = new AppearanceOptions();
    private Color myBackColor = Color.Empty;
    private Color myForeColor = Color.Empty;

    public AppearanceObject()
    {
    }

    public AppearanceObject(AppearanceObject source)
    {
      Assign(source);
    }

    public AppearanceOptions Options
    {
      get { return myOptions; }
    }

    /// <summary>
    /// Setting BackColor leaves Options.UseBackColor as it was in this stub, unlike DevExpress,
    /// which turns that flag on. Setting ForeColor or Font likewise leaves its own flag alone here.
    /// </summary>
    public Color BackColor
    {
      get { return myBackColor; }
      set { myBackColor = value; }
    }

    public Color ForeColor
    {
      get { return myForeColor; }
      set { myForeColor = value; }
    }

    public Font Font { get; set; }

    public Color GetBackColor()
    {
      return myBackColor.IsEmpty ? SystemColors.Window : myBackColor;
    }

    public Color GetForeColor()
    {
      return myForeColor.IsEmpty ? SystemColors.WindowText : myForeColor;
    }

    public Font GetFont()
    {
      return Font ?? Control.DefaultFont;
    }

    public void Assign(AppearanceObject source)
    {
      if (source == null)
        return;
      myBackColor = source.myBackColor;
      myForeColor = source.myForeColor;
      Font = source.Font;
      myOptions.UseBackColor = source.myOptions.UseBackColor;
      myOptions.UseForeColor = source.myOptions.UseForeColor;
      myOptions.UseFont = source.myOptions.UseFont;
    }

    public void FillRectangle(GraphicsCache cache, Rectangle bounds)
    {
      using (var brush = new SolidBrush(GetBackColor()))
        cache.Graphics.FillRectangle(brush, bounds);
    }

    private static class Control
    {
      public static Font DefaultFont
      {
        get { return System.Windows.Forms.Control.DefaultFont; }
      }
    }
  }
}
