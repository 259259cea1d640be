using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi.Declarations.Structures
{
  [StructLayout(LayoutKind.Sequential)]
  public struct BITMAPINFOHEADER
  {
    public uint biSize;
    public int biWidth;
    /// <summary>
    /// Negative for a top-down DIB.
    /// </summary>
    public int biHeight;
    public ushort biPlanes;
    public ushort biBitCount;
    public uint biCompression;
    public uint biSizeImage;
    public int biXPelsPerMeter;
    public int biYPelsPerMeter;
    public uint biClrUsed;
    public uint biClrImportant;
  }

  /// <summary>
  /// The header with the first slot of the color table; the table is unused for 32-bit BI_RGB bitmaps, where bmiColors stays null.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public unsafe struct BITMAPINFO
  {
    public BITMAPINFOHEADER bmiHeader;
    public uint* bmiColors;
  }

  /// <summary>
  /// The blend function of AlphaBlend and UpdateLayeredWindow.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct BLENDFUNCTION
  {
    public byte BlendOp;
    public byte BlendFlags;
    public byte SourceConstantAlpha;
    public byte AlphaFormat;

    private const byte AC_SRC_OVER = 0x00;
    private const byte AC_SRC_ALPHA = 0x01;

    /// <summary>
    /// Blends with the source bitmap's own (premultiplied) alpha.
    /// </summary>
    public static BLENDFUNCTION GetPerPixelBlender()
    {
      return new BLENDFUNCTION {BlendOp = AC_SRC_OVER, SourceConstantAlpha = 0xFF, AlphaFormat = AC_SRC_ALPHA};
    }

    /// <summary>
    /// Blends the whole source with one constant opacity, ignoring its alpha channel.
    /// </summary>
    public static BLENDFUNCTION GetUniformBlender(byte opacity)
    {
      return new BLENDFUNCTION {BlendOp = AC_SRC_OVER, SourceConstantAlpha = opacity, AlphaFormat = 0};
    }
  }
}
