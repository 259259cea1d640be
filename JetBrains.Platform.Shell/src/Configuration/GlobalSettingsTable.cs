/*
 * Settings table that fills itself from user-scoped XML settings while it is constructed. The
 * constructor keeps the provider and at once asks it to load values into this instance under
 * ConfigName.
 */
using System;
using JetBrains.Application.Configuration;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Util.DataStructures;

namespace JetBrains.Application.Configuration
{
  /// <summary>
  /// For usage only in settings upgraders.
  /// DO NOT CREATE A COMPONENT!
  /// </summary>
  [Obsolete("For usage only in settings upgraders. Do not create a component!")]
  public class GlobalSettingsTable : SettingsTableBase
  {
    private const XmlExternalizationScope ourConfigScope = XmlExternalizationScope.UserSettings;
    private readonly IComponentSettingsProvider mySettings;

    public GlobalSettingsTable(IComponentSettingsProvider settings, ProductConfigurations productConfigurations)
      : base(productConfigurations)
    {
      mySettings = settings;
      // The base constructor has already run with the product configurations, so loading here sees
      // a fully initialized base before any caller can use the table.
      mySettings.LoadSettings(this, ourConfigScope, ConfigName);
    }
  }
}
