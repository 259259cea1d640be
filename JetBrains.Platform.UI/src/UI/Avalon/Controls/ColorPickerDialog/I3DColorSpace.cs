/*
 * Color space for the color picker that converts vectors to and from RGB, maps a lead axis to two
 * projection axes and yields uint gradient colors.
 */
using System.Windows.Media.Media3D;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.Controls.ColorPickerDialog
{
  public interface I3DColorSpace
  {
    uint AxisRgbGradient(int axis, double u, double v);
    Pair<int, int> Get2DProjectionAxisMapping(int leadAxis);
    Vector3D RgbToSpace(Vector3D v);
    Vector3D SpaceToRgb(Vector3D v);
  }
}
