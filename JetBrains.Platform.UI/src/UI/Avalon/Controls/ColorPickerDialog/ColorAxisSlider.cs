/*
 * A slider whose content is a PixelDrawer showing a gradient for one axis of the color space in
 * ColorSpaceIn, with each pixel's value computed by GetAxisAt.
 */
using System.Windows.Controls.Primitives;
using JetBrains.DataFlow;

namespace JetBrains.UI.Avalon.Controls.ColorPickerDialog
{
  public class ColorAxisSlider : ContentSlider
  {
    public IProperty<I3DColorSpace> ColorSpaceIn { get; private set; }

    public IProperty<int> AxisIn { get; private set; }

    private readonly PixelDrawer myPixelDrawer;

    public ColorAxisSlider()
    {
      InitializeComponent();
      ColorSpaceIn = new Property<I3DColorSpace>("ColorSpaceIn");
      // The axis index is held within 0 to 2, one for each dimension of a 3D color space.
      AxisIn = new Property<int>("AxisIn").EnsureNotOutside(0, 2);
      
      myPixelDrawer = new PixelDrawer(GetAxisAt);
      Content = myPixelDrawer;
    }

    private uint GetAxisAt(double u, double v)
    {
      var colorSpace = ColorSpaceIn.Value;
      
      // With no color space set, a fixed pixel value is drawn instead of a gradient.
      if (colorSpace == null)
        return 0xFF000000;
      
      return colorSpace.AxisRgbGradient(AxisIn.Value, u, v);
    }
  }
}
