/*
 * Declares an empty settings key under the environment settings for web access options.
 */
using JetBrains.Application.Settings;

namespace JetBrains.Application.Communication
{
  [SettingsKey(typeof(EnvironmentSettings), "Sets up application's access to the World Wide Web.")]
  public class InternetSettings
  {
  }
}
