/*
 * Declares an empty settings key class that the attribute places under EnvironmentSettings.
 */
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Settings.UserInterface
{
  [SettingsKey(typeof(EnvironmentSettings), "User-injected layers list stored in the injections host layer.")]
  public class InjectedLayersSettingsKey
  {
  }
}
