using JetBrains.Application.Configuration;
using JetBrains.Application.Configuration.Upgrade;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;

namespace JetBrains.ProjectModel.Settings.Upgrade
{
  /// <summary>
  /// Moves a part of the legacy project settings into the settings store, once.
  /// </summary>
  public interface IProjectSettingsUpgrader : ISettingsUpgrader
  {
    void Upgrade(IComponentSettingsProvider legacySettingsProvider, IContextBoundSettingsStore boundSettingsStore, Lifetime upgradeLifetime);
  }
}
