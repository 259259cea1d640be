// Stand-in for DevExpress Utils.WXPaint's Painter (the product is not to be had here): whether themed (visual
// style) painting is on.
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace DevExpress.Utils.WXPaint
{
  public static class Painter
  {
    public static bool ThemesEnabled
    {
      get { return Application.RenderWithVisualStyles && VisualStyleInformation.IsEnabledByUser; }
    }
  }
}
