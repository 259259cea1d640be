using System.Runtime.InteropServices;
using JetBrains.Interop.WinApi.Declarations.Structures;

namespace JetBrains.Interop.WinApi
{
  public static class MsImg32Dll
  {
    /// <summary>
    /// Per-pixel blending expects premultiplied alpha in the source bitmap. Returns 0 on failure.
    /// </summary>
    [DllImport("msimg32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int AlphaBlend(void* hdcDest, int nXOriginDest, int nYOriginDest, int nWidthDest, int nHeightDest, void* hdcSrc, int nXOriginSrc, int nYOriginSrc, int nWidthSrc, int nHeightSrc, BLENDFUNCTION blendFunction);
  }
}
