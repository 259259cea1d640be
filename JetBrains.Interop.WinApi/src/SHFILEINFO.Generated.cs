using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;


namespace JetBrains.Interop.WinApi
{
/// <summary>
/// Field order and types mirror the native record, so reordering or retyping a field shifts every
/// later offset and breaks calls that fill it.
/// </summary>
public struct SHFILEINFO
{
  /// <summary>Handle to the icon that represents the file.</summary>
  public unsafe void* hIcon;
  /// <summary>Index of the icon image within the system image list.</summary>
  public int iIcon;
  /// <summary>
  /// <para>Array of values that indicates the attributes of the file object. For information about these values, see the <b>IShellFolder::GetAttributesOf</b> method in the Windows SDK.</para>
  /// </summary>
  public uint dwAttributes;
  /// <summary>Null-terminated string that contains the display name of the file.</summary>
  public SHFILEINFO.DisplayNameBuffer szDisplayName;
  /// <summary>Null-terminated string that describes the type of file.</summary>
  public SHFILEINFO.TypeNameBuffer szTypeName;
  
  /// <summary>
  /// 520 bytes hold 260 UTF-16 characters including the terminator; only the first element is
  /// declared, the rest is reached by pointer from it.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size=520)]
  [System.Runtime.CompilerServices.UnsafeValueType]
  public struct DisplayNameBuffer
  {
    public ushort FixedElementField;
  }
  /// <summary>
  /// 160 bytes hold 80 UTF-16 characters including the terminator, laid out like the display name
  /// buffer.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size=160)]
  [System.Runtime.CompilerServices.UnsafeValueType]
  public struct TypeNameBuffer
  {
    public ushort FixedElementField;
  }
}
} // namespace JetBrains.Interop.WinApi
