using System.Diagnostics.CodeAnalysis;


namespace JetBrains.Interop.WinApi
{
/// <summary>
/// Passed as the dwFlags argument of the folder path calls; its values must stay 0 and 1.
/// </summary>
public enum SHGFP_TYPE
{
  /// <summary>
  /// <para>Retrieve the folder's current path.</para>
  /// </summary>
  SHGFP_TYPE_CURRENT = 0,
  /// <summary>
  /// <para>Retrieve the folder's default path.</para>
  /// </summary>
  SHGFP_TYPE_DEFAULT = 1
}
} // namespace JetBrains.Interop.WinApi
