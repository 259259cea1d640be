/*
 * Registers the shared emitted strategy as a shell component. Both calls forward to
 * SettingsOptimization.OptimizeDefault, so reads use cached compiled getters with a reflection
 * fallback, and writes take the reflection path.
 */
namespace JetBrains.Application.Settings
{
  using System.Collections.Generic;

  using JetBrains.Application.Settings.Logging;

  /// <summary>
  /// A proxy component that optimizes settings getting/setting operations.
  /// </summary>
  [ShellComponent]
  public class SettingsOptimizationComponent : ISettingsOptimization
  {
    public SettingsOptimizationComponent(ISettingsLogger wrapLoggerForSettings)
    {
    }

    object ISettingsOptimization.GetKey(IContextBoundSettingsStore store, SettingsKey key, IDictionary<SettingsKey, object> keyIndices)
    {
      return SettingsOptimization.OptimizeDefault.GetKey(store, key, keyIndices);
    }

    void ISettingsOptimization.SetKey(IContextBoundSettingsStore store, SettingsKey key, object value, IDictionary<SettingsKey, object> keyIndices)
    {
      SettingsOptimization.OptimizeDefault.SetKey(store, key, value, keyIndices);
    }
  }
}
