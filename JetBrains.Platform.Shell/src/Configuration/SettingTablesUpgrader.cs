/*
 * Base for global settings upgraders that share one pair of legacy settings tables. Upgrade runs
 * under a static lock. If no tables are cached, it builds the workspace and global tables from the
 * calling upgrader's legacy provider and product configurations, and clears them when that upgrade
 * lifetime ends. It then passes the tables to the subclass's DoUpgrade, so later upgraders in the
 * same run reuse them.
 */
namespace JetBrains.Application.Configuration
{
  using DataFlow;
  using static Env.RunsProducts;
  using Settings;
  using Settings.Upgrade;
  using Upgrade;

  public abstract class SettingTablesUpgrader : IGlobalSettingsUpgrader
  {
    private static readonly object ourLock = new object();

    private static WorkspaceSettingsTable ourWorkspaceSettingsTable;
    private static GlobalSettingsTable ourGlobalSettingsTable;

    protected readonly ProductConfigurations ProductConfigurations;

    protected SettingTablesUpgrader(ProductConfigurations productConfigurations)
    {
      this.ProductConfigurations = productConfigurations;
    }

    protected abstract void DoUpgrade(IComponentSettingsProvider legacySettingsProvider, IContextBoundSettingsStore boundSettingsStore, Lifetime upgradeLifetime, SettingsTableBase workspaceSettingsTable, SettingsTableBase globalSettingsTable);

    void IGlobalSettingsUpgrader.Upgrade(IComponentSettingsProvider legacySettingsProvider, IContextBoundSettingsStore boundSettingsStore, Lifetime upgradeLifetime)
    {
      lock (ourLock)
      {
        // Only the workspace table is tested because both tables are set and cleared together.
        if (ourWorkspaceSettingsTable == null)
        {
          ourWorkspaceSettingsTable = new WorkspaceSettingsTable(legacySettingsProvider, this.ProductConfigurations);
          ourGlobalSettingsTable = new GlobalSettingsTable(legacySettingsProvider, this.ProductConfigurations);
          // Clearing at lifetime end lets the next upgrade run build fresh tables from its own
          // provider.
          upgradeLifetime.AddAction(
            () =>
            {
              ourWorkspaceSettingsTable = null;
              ourGlobalSettingsTable = null;
            });
        }

        // DoUpgrade runs inside the lock, so two upgraders never use the shared tables at once.
        this.DoUpgrade(legacySettingsProvider, boundSettingsStore, upgradeLifetime, ourWorkspaceSettingsTable, ourGlobalSettingsTable);
      }
    }
  }
}
