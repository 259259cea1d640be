namespace JetBrains.Application.Configuration.Upgrade
{
  /// <summary>
  /// A part that moves settings of the older, XML-externalized form into the settings store.
  /// </summary>
  public interface ISettingsUpgrader
  {
  }
}
