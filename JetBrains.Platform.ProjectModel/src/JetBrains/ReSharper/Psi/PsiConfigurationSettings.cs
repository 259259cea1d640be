/*
 * Defines the settings key holding the cache location type and migrates that value from legacy XML
 * user settings. The upgrader builds the obsolete reader from the legacy provider, which loads its
 * stored field, then writes that location into the new key.
 */
using System;
using JetBrains.Application.Configuration;
using JetBrains.Application.Configuration.Upgrade;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;

namespace JetBrains.ReSharper.Psi
{
  [SettingsKey(typeof(ProjectModel.Settings.Schema.HierarchySettings), "PSI configuration settings",
    KeyNameOverride = "PsiConfigurationSettingsKey")]
  public class PsiConfigurationSettingsKey
  {
    /// <summary>
    /// This default applies when no settings layer sets a value; SolutionCachesConfiguration reads
    /// the key once when it is constructed.
    /// </summary>
    [SettingsEntry(CachesLocationType.LOCAL_APPDATA_FOLER, "Cache folder location type")]
    public CachesLocationType LocationType;
  }

  [Obsolete]
  public class PsiConfigurationSettingsObsolete : IXmlReadable
  {
    [XmlExternalizable(CachesLocationType.LOCAL_APPDATA_FOLER)]
    private CachesLocationType myLocation = CachesLocationType.LOCAL_APPDATA_FOLER;

    public PsiConfigurationSettingsObsolete(IComponentSettingsProvider settings)
    {
      settings.LoadSettings(this, XmlExternalizationScope.User, "PsiConfiguration");
    }

    public void ReadFromXml(System.Xml.XmlElement element)
    {
      // Fills the fields marked XmlExternalizable, here only myLocation, from the given element.
      XmlExternalizationUtil.ReadFromXml(element, this);
    }

    public CachesLocationType Location
    {
      get { return myLocation; }
    }
  }

  [GlobalSettingsUpgrader]
  public class PsiConfigurationSettingsUpgrader : IGlobalSettingsUpgrader, ISettingsUpgrader
  {
    public void Upgrade(IComponentSettingsProvider legacySettingsProvider, IContextBoundSettingsStore boundSettingsStore, Lifetime upgradeLifetime)
    {
      var legacySettings = new PsiConfigurationSettingsObsolete(legacySettingsProvider);
      // Writes the legacy location, or its initial value if loading did not overwrite it, into the
      // bound store.
      boundSettingsStore.UpgradeValue<PsiConfigurationSettingsKey, CachesLocationType>(key => key.LocationType, legacySettings.Location);
    }
  }
}
