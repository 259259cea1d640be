/*
 * Exposes the product registry key, the environment-specific part of that key, and the roaming
 * user settings directory, all read from ProductSettingsLocation. Each member is virtual, so a
 * derived class can supply other locations.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Application.Env.Components;
using JetBrains.Util;

namespace JetBrains.UI.License
{

  [EnvironmentComponent(Sharing.Product)]
  public class LicenseSettingsLocation
  {
    private readonly ProductSettingsLocation myProductSettingsLocation;

    public LicenseSettingsLocation([NotNull] ProductSettingsLocation productSettingsLocation)
    {
      myProductSettingsLocation = productSettingsLocation;
    }

    public virtual string ProductRegistryKey
    {
      get
      {
        return myProductSettingsLocation.GetProductRegistryKey();
      }
    }

    public virtual string EnvironmentSuffix
    {
      get
      {
        string key = myProductSettingsLocation.GetProductRegistryKey();
        string keyDs = myProductSettingsLocation.GetProductRegistryKey(ProductSettingsLocationFlag.ThisProductThisVersionAnyEnvironment);
        // The suffix is whatever the full key has beyond the any-environment key. For example,
        // with a 20-character key and a 15-character any-environment key, the last 5 characters
        // are returned. This is meaningful only when the shorter key is a prefix of the longer
        // one. Equal or shorter keys give an empty string.
        if (key.Length > keyDs.Length)
        {
          return key.Substring(keyDs.Length);
        }
        return string.Empty;
      }
    }

    public virtual FileSystemPath UserSettingsRoamingDir
    {
      get { return myProductSettingsLocation.GetUserSettingsRoamingDir(); }
    }
  }
}
