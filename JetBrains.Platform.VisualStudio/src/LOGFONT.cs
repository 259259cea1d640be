/*
 * Managed mirror of the Win32 LOGFONT structure for marshaling. Sequential layout keeps the fields
 * in native order, and CharSet.Auto picks ANSI or Unicode for the face name by platform.
 */
using System.Runtime.InteropServices;

namespace JetBrains.VsIntegration {
  // ReSharper disable InconsistentNaming
  // ReSharper disable FieldCanBeMadeReadOnly.Global
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
  [JetBrains.Util.NoReorder]
  public class LOGFONT
  {
    public int lfHeight;
    public int lfWidth;
    public int lfEscapement;
    public int lfOrientation;
    public int lfWeight;
    public byte lfItalic;
    public byte lfUnderline;
    public byte lfStrikeOut;
    public byte lfCharSet;
    public byte lfOutPrecision;
    public byte lfClipPrecision;
    public byte lfQuality;
    public byte lfPitchAndFamily;
    /// <summary>
    /// Marshaled as an inline fixed buffer of 32 characters, matching the native face name array.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string lfFaceName; // ReSharper restore InconsistentNaming
    // ReSharper restore FieldCanBeMadeReadOnly.Global
  }
}
