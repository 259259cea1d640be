/*
 * Reads this table's workspace-scoped legacy section from the given settings provider as soon as
 * it is constructed.
 */
using System;
using static JetBrains.Application.Env.RunsProducts;

namespace JetBrains.Application.Configuration
{
  [Obsolete("For usage only in settings upgraders. Do not create a component!")]
  public class WorkspaceSettingsTable : SettingsTableBase
  {
    private const XmlExternalizationScope ourConfigScope = XmlExternalizationScope.WorkspaceSettings;
    readonly IComponentSettingsProvider mySettings;

    public WorkspaceSettingsTable(
      IComponentSettingsProvider settings, ProductConfigurations productConfigurations) 
      : base(productConfigurations)
    {
      mySettings = settings;
      // Loads itself under the workspace scope and the ConfigName section; with a
      // SettingsComponentBase provider, an unsupported scope throws here.
      mySettings.LoadSettings(this, XmlExternalizationScope.WorkspaceSettings, ConfigName);
    }
  }
}
