/*
 * Moves the exception-reporting username, password and anonymous-submission flag from older
 * storage into typed settings during a global settings upgrade. It reads the ExceptionReporting
 * element of the user-settings XML first. Only when that element is absent does it fall back to
 * untyped entries in the global settings table, so the older source never overwrites values taken
 * from the XML.
 */
using JetBrains.Application.Configuration;
using JetBrains.Application.Configuration.Upgrade;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Upgrade;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.ExceptionReport
{
  [GlobalSettingsUpgrader]
  public class SubmitToTrackerExceptionReportServiceUpgrader : SettingTablesUpgrader
  {
    public SubmitToTrackerExceptionReportServiceUpgrader(
      ProductConfigurations productConfigurations)
      : base(productConfigurations)
    {
    }

    protected override void DoUpgrade(IComponentSettingsProvider legacySettingsProvider, 
      IContextBoundSettingsStore boundSettingsStore, 
      Lifetime upgradeLifetime, SettingsTableBase workspaceSettingsTable, 
      SettingsTableBase globalSettingsTable)
    {
      // Set only inside the callback when an element is found; it decides below whether the
      // table-based fallback runs.
      bool gotSettings = false;

      legacySettingsProvider.Upgrade(XmlExternalizationScope.UserSettings, "ExceptionReporting",
        element =>
          {
            // A null element means there are no XML settings, so gotSettings stays false and the
            // fallback below is used.
            if (element == null)
              return;

            gotSettings = true;
            var userNameData = XmlUtil.ReadLeafElementValue(XmlUtil.SelectElement(element, "UserName"));
            var passwordData = XmlUtil.ReadLeafElementValue(XmlUtil.SelectElement(element, "Password"));
            var anonymousData = XmlUtil.ReadLeafElementValue(XmlUtil.SelectElement(element, "Anonymous"));

            // A missing child element yields null, which is stored as an empty string instead.
            boundSettingsStore.SetValue((SubmitToTrackerExceptionReportServiceSettings s) => s.Username, userNameData ?? "");
            boundSettingsStore.SetValue((SubmitToTrackerExceptionReportServiceSettings s) => s.Password, passwordData ?? "");
            // The anonymous flag is parsed with false passed to SafeParseBool, rather than using
            // the ?? "" default the strings get.
            boundSettingsStore.SetValue((SubmitToTrackerExceptionReportServiceSettings s) => s.SubmitAnonymously,
              BooleanUtil.SafeParseBool(false)(anonymousData));
          });

      // Each call copies one old key into the matching typed property, with "" or false given as
      // the default.
      if (!gotSettings)
      {
        // legacy format: settings are stored in SettingsTableBase and are not typed
        globalSettingsTable.UpgradeStringSetting<SubmitToTrackerExceptionReportServiceSettings>("JiraUserName", "", boundSettingsStore,
          s => s.Username);
        globalSettingsTable.UpgradeStringSetting<SubmitToTrackerExceptionReportServiceSettings>("JiraPassword", "", boundSettingsStore,
          s => s.Password);
        globalSettingsTable.UpgradeBoolSetting<SubmitToTrackerExceptionReportServiceSettings>("JiraIsAnonymous", false, boundSettingsStore,
          s => s.SubmitAnonymously);
      }
    }
  }
}
