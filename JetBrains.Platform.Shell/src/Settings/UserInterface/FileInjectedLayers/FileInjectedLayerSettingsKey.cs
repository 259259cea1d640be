using JetBrains.Util;

namespace JetBrains.Application.Settings.UserInterface.FileInjectedLayers
{
  /// <summary>
  /// One settings file injected into a hosting layer, under its Guid: where the file is, both as an
  /// absolute path and relative to the hosting layer's own file (used when the two move together).
  /// </summary>
  [SettingsIndexedKey(typeof(InjectedLayersSettingsKey), "Settings files injected into this hosting layer.", typeof(GuidIndex))]
  public class FileInjectedLayerSettingsKey
  {
    [SettingsEntry("", "Absolute path of the injected settings file.")]
    public FileSystemPath AbsolutePath;

    [SettingsEntry("", "Path of the injected settings file relative to the hosting layer's file, if any.")]
    public FileSystemPath RelativePath;
  }
}
