/*
 * Copies two legacy workspace settings, a deferred download delay and a download permission flag,
 * into the bound settings store during a global settings upgrade. Upgrade keeps the target store
 * in myStore only while the legacy provider loads this object, and ReadFromXml writes through that
 * store.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Configuration;
using JetBrains.Application.Configuration.Upgrade;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Updates
{
  /// <summary>
  /// Implements an upgrader that moves the legacy DeferInitDownloadTime and IsDownloadUpdateDataAllowed settings to the <see cref="UpdatesMangerSettings"/> settings.
  /// </summary>
  [GlobalSettingsUpgrader]
  public class UpdatesManagerSettingsUpgrader : IGlobalSettingsUpgrader, IXmlReadable
  {
    private IContextBoundSettingsStore myStore;

    public void Upgrade([NotNull] IComponentSettingsProvider legacySettingsProvider, [NotNull] IContextBoundSettingsStore boundSettingsStore, Lifetime upgradeLifetime)
    {
      try
      {
        this.myStore = boundSettingsStore;

        // Upgrade legacy settings.
        legacySettingsProvider.LoadSettings(this, XmlExternalizationScope.WorkspaceSettings, "RuntimeType");
      }
      finally
      {
        // Cleared in finally so the store is not held after Upgrade returns, even if loading
        // throws.
        this.myStore = null;
      }
    }

    void IXmlReadable.ReadFromXml(System.Xml.XmlElement element)
    {
      if (element == null)
      {
        return;
      }

      // Upgrade DeferInitDownloadTime
      {
        string sValue = element.ReadLeafElementValue("DeferInitDownloadTime");
        TimeSpan value;
        // Missing, empty or unparseable values are skipped, leaving the new setting as it was; for
        // example "00:05:00" becomes a five-minute TimeSpan.
        if(!sValue.IsNullOrEmpty() && TimeSpan.TryParse(sValue, out value))
        {
          this.myStore.SetValue((UpdatesMangerSettings s) => s.DeferInitDownloadTime, value);
        }
      }

      // Upgrade IsDownloadUpdateDataAllowed
      {
        string sValue = element.ReadLeafElementValue("IsDownloadUpdateDataAllowed");
        bool value;
        // bool.TryParse accepts "true" or "false" in any letter case; any other text is skipped.
        if(!sValue.IsNullOrEmpty() && bool.TryParse(sValue, out value))
        {
          this.myStore.SetValue((UpdatesMangerSettings s) => s.IsDownloadUpdateDataAllowed, value);
        }
      }
    }
  }
}
