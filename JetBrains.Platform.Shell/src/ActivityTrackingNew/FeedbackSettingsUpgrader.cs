/*
 * Moves legacy feedback preferences into FeedbackSettings during a global settings upgrade. The
 * legacy SubmitActivityLogs entry in the shared global table becomes SendActivityLogs, defaulting
 * to false. The prompt flag is read from the legacy ProductUsageFeedbackSubmitter section into
 * myShouldPrompt, then written to ShouldPrompt.
 */
namespace JetBrains.Application.ActivityTrackingNew
{
  using System.Xml;
  using Configuration;
  using DataFlow;
  using static Env.RunsProducts;
  using JetBrains.Application.Configuration.Upgrade;
  using JetBrains.Application.Settings;
  using JetBrains.Application.Settings.Upgrade;
  using Util;

  [GlobalSettingsUpgrader]
  public class FeedbackSettingsUpgrader : SettingTablesUpgrader, IXmlReadable
  {
    /// <summary>
    /// Filled by XML externalization from the legacy section.
    /// </summary>
    [XmlExternalizable(true)]
    private bool myShouldPrompt;

    public FeedbackSettingsUpgrader(ProductConfigurations productConfigurations)
      : base(productConfigurations)
    {
    }

    protected override void DoUpgrade(IComponentSettingsProvider legacySettingsProvider, IContextBoundSettingsStore boundSettingsStore, Lifetime upgradeLifetime, SettingsTableBase workspaceSettingsTable, SettingsTableBase globalSettingsTable)
    {
      globalSettingsTable.UpgradeBoolSetting<FeedbackSettings>("SubmitActivityLogs", false, boundSettingsStore, fs => fs.SendActivityLogs);

      // load plus upgrade managed by the XML externalization mechanism
      XmlExternalizationUtil.ApplyDefaults(this);
      // ApplyDefaults runs first, so myShouldPrompt holds its declared default when the legacy
      // section supplies nothing.
      legacySettingsProvider.LoadSettings(this, XmlExternalizationScope.UserSettings, "ProductUsageFeedbackSubmitter");
      boundSettingsStore.SetValue((FeedbackSettings fs) => fs.ShouldPrompt, this.myShouldPrompt, null);
    }

    public void ReadFromXml(XmlElement element)
    {
      // A null element leaves the field as ApplyDefaults set it.
      if (element != null)
      {
        XmlExternalizationUtil.ReadFromXml(element, this);
      }
    }
  }
}
