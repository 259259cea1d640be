using System;
using System.Diagnostics.CodeAnalysis;


namespace JetBrains.Interop.WinApi
{
/// <summary>
/// Bits combine, for example 0x1 | 0x2 = 0x3 for a privilege that is enabled and enabled by
/// default. The top bit needs the unsigned underlying type.
/// </summary>
[Flags]
public enum SePrivilege : UInt32
{
  /// <summary>
  /// <para>The privilege is enabled by default.</para>
  /// </summary>
  SE_PRIVILEGE_ENABLED_BY_DEFAULT = 0x00000001,
  /// <summary>
  /// <para>The privilege is enabled.</para>
  /// </summary>
  SE_PRIVILEGE_ENABLED = 0x00000002,
  /// <summary>
  /// <para>Remove the privilege.</para>
  /// </summary>
  SE_PRIVILEGE_REMOVED = 0x00000004,
  /// <summary>
  /// <para>The privilege was used to gain access to an object or service. This flag is used to identify the specific privileges that are used to gain access, and is only available if auditing is enabled.</para>
  /// </summary>
  SE_PRIVILEGE_USED_FOR_ACCESS = 0x80000000
}
} // namespace JetBrains.Interop.WinApi
