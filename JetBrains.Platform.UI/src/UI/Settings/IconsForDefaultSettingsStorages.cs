/*
 * Feeds the live image of the themed "this computer" layer icon into the Icon metadata of the
 * global per-product storage's mount point, for the given lifetime.
 */
using JetBrains.Annotations;
using JetBrains.Application.Settings.Storage.DefaultFileStorages;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;
using JetBrains.UI.Resources;
using JetBrains.Application.Settings;
using Media = System.Windows.Media;

namespace JetBrains.UI.Settings
{
  public class IconsForDefaultSettingsStorages
  {
    public IconsForDefaultSettingsStorages(
      Lifetime               lifetime,
      GlobalPerProductStorage globalPerProductStorage, 

                             IThemedIconManager               iconman)
    {
      // Because the live image source is flowed rather than copied once, icon changes reach the
      // metadata property until the lifetime ends.
      iconman
        .GetIcon<OptionsThemedIcons.LayerThisComputer>()
        .LiveImageSource
        .FlowInto(lifetime, globalPerProductStorage.MountPoint.Metadata.GetOrCreateProperty<Media.ImageSource>(UserFriendlySettingsLayers.Icon));
    }
  }
}
