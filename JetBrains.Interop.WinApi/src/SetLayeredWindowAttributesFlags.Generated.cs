using System;
using System.Diagnostics.CodeAnalysis;


namespace JetBrains.Interop.WinApi
{
/// <summary>
/// Both bits may be set together (value 3) to apply the color key and the alpha at once.
/// </summary>
[Flags]
public enum SetLayeredWindowAttributesFlags : UInt32
{
  /// <summary>
  /// <para>Use <i>crKey</i> as the transparency color.</para>
  /// </summary>
  LWA_COLORKEY = 1,
  /// <summary>
  /// <para>Use <i>bAlpha</i> to determine the opacity of the layered window.</para>
  /// </summary>
  LWA_ALPHA = 2
}
} // namespace JetBrains.Interop.WinApi
