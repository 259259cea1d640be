/*
 * Exposes a signal that the handler below fires after a command runs. Its parameters match DTE
 * command AfterExecute events. Listeners should treat the signal only as a hint that Tools ->
 * Options values may have changed.
 */
#region Using Directives

using System;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.DataFlow;

#endregion


namespace JetBrains.VsIntegration.Settings
{
  /// <summary>
  /// Tools -> Options changes monitor.
  /// </summary>
  [ShellComponent]
  public class VsToolsOptionsMonitor
  {
    [NotNull]
    public readonly ISimpleSignal VsOptionsMightHaveChanged = new SimpleSignal("VsToolsOptionsMonitor.VsOptionsMightHaveChanged");

    /// <summary>
    /// The arguments are ignored, so every call fires the signal whatever command ran.
    /// </summary>
    private void OnAfterExecute(string guid, int id, Object customIn, Object customOut)
    {
      VsOptionsMightHaveChanged.Fire();
    }
  }
}
