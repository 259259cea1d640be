/*
 * Holds a colour as three axis values of a pluggable 3D colour space, with RGB and UVW vectors
 * derived from them. The constructor creates the observable properties and binds RGB to
 * ColorSpace.SpaceToRgb of the three axes, and UVW to the axes packed into a vector. Callers write
 * a colour in through SetUVW, or through UpdateFromRGB, which first converts with RgbToSpace.
 */
using System.Windows.Media.Media3D;
using JetBrains.DataFlow;

namespace JetBrains.UI.Avalon.Controls.ColorPickerDialog
{
  public class ColorSpaceState
  {
    public ColorSpaceState(I3DColorSpace colorSpace)
    {
      ColorSpace = colorSpace;

      UAxis = new JetBrains.DataFlow.Property<double>("ColorSpaceState.UAxis");
      VAxis = new JetBrains.DataFlow.Property<double>("ColorSpaceState.VAxis");
      WAxis = new JetBrains.DataFlow.Property<double>("ColorSpaceState.WAxis");
      LeadAxis = new JetBrains.DataFlow.Property<int>("ColorSpaceState.LeadAxis");
      RGB = new JetBrains.DataFlow.Property<Vector3D>("ColorSpaceState.RGB");
      UVW = new JetBrains.DataFlow.Property<Vector3D>("ColorSpaceState.UVW");

      // Both bindings use EternalLifetime, so they are never torn down while the object lives.
      PropertyBinding.Create3(EternalLifetime.Instance, UAxis, VAxis, WAxis, RGB,
                              (u, v, w) => ColorSpace.SpaceToRgb(new Vector3D(u, v, w)));
      PropertyBinding.Create3(EternalLifetime.Instance, UAxis, VAxis, WAxis, UVW,
                              (u, v, w) => new Vector3D(u, v, w));

    }

    public I3DColorSpace ColorSpace { get; private set; }
    public IProperty<double> UAxis { get; private set; }
    public IProperty<double> VAxis { get; private set; }
    public IProperty<double> WAxis { get; private set; }
    public IProperty<int> LeadAxis { get; private set; }

    public IProperty<Vector3D> RGB { get; private set; }
    public IProperty<Vector3D> UVW { get; private set; }

    public void UpdateFromRGB(Vector3D nearestRGB)
    {
      SetUVW(ColorSpace.RgbToSpace(nearestRGB));
    }

    public void SetUVW(Vector3D newUVW)
    {
      UAxis.Value = newUVW.X;
      VAxis.Value = newUVW.Y;
      WAxis.Value = newUVW.Z;
    }

    /// <summary>
    /// Builds a new array on each call, with U, V and W at indexes 0 to 2.
    /// </summary>
    public IProperty<double>[] Axis()
    {
      return new[] { UAxis, VAxis, WAxis };
    }
  }
}
