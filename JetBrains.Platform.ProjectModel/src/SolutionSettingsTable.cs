/*
 * Settings table that, on construction, loads its values through the given settings provider under
 * the name SettingsComponent in the team scope; it adds nothing else to SettingsTableBase.
 */
using System;
using JetBrains.Application.Configuration;
using static JetBrains.Application.Env.RunsProducts;

namespace JetBrains.ProjectModel
{
  /// <summary>
  /// Component of the solution settings.
  /// </summary>
  [Obsolete("For usage only in settings upgraders. Do not create a component!")]
  public class SolutionSettingsTable : SettingsTableBase
  {
    private const XmlExternalizationScope ourConfigScope = XmlExternalizationScope.Team;

    private readonly IComponentSettingsProvider mySettings;

    public SolutionSettingsTable(IComponentSettingsProvider settings, ProductConfigurations productConfigurations) : base(productConfigurations)
    {
      mySettings = settings;
      mySettings.LoadSettings(this, ourConfigScope, "SettingsComponent");
    }
  }
}
