/*
 * Maps a rasterization resolution to a DPI value: DeviceIndependent96dpi gives the fixed 96-dpi
 * value, and every other value, named or not, gives the current screen DPI.
 */
using JetBrains.Util;
using JetBrains.Util.Interop;

namespace JetBrains.UI.Icons
{
  public static class RasterizationResolutionEx
  {
    public static DpiResolution ToDpi(this RasterizationResolution thіs)
    {
      switch( thіs )
      {
        case RasterizationResolution.DeviceIndependent96dpi:
          return DpiResolution.DeviceIndependent96Dpi;
        default:
          return DpiResolution.CurrentScreenDpi;
      }
    }
  }
}
