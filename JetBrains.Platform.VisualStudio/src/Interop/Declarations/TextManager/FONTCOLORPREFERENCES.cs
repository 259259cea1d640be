/*
 * Sequential layout with 4-byte packing mirrors a native structure of six raw pointers: color
 * service, color table, font handles and categories. Unsafe code is needed to use it.
 */
namespace JetBrains.VsIntegration.Interop.Declarations.TextManager
{
  using System.Runtime.InteropServices;
  using JetBrains.Util;

  [StructLayout(LayoutKind.Sequential, Pack=4), NoReorder, ComConversionLoss]
  public struct FONTCOLORPREFERENCES
  {
    [ComConversionLoss]
    public unsafe void* pguidColorService;
    public unsafe void* pColorTable;
    [ComConversionLoss]
    public unsafe void* hRegularViewFont;
    [ComConversionLoss]
    public unsafe void* hBoldViewFont;
    [ComConversionLoss]
    public unsafe void* pguidFontCategory;
    [ComConversionLoss]
    public unsafe void* pguidColorCategory;
  }

}
