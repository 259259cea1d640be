using System;
using System.Diagnostics.CodeAnalysis;


namespace JetBrains.Interop.WinApi
{
/// <summary>
/// No Flags attribute, so combined values will not print as names; only the single value is
/// declared.
/// </summary>
public enum ServiceFlags : UInt32
{
  /// <summary>
  /// <para>Service runs in a system process that must always run.</para>
  /// <para>Note that this value can only be specified for known system processes. Unknown or third-party processes are not allowed to specify this value.</para>
  /// </summary>
  SERVICE_RUNS_IN_SYSTEM_PROCESS = 0x00000001
}
} // namespace JetBrains.Interop.WinApi
