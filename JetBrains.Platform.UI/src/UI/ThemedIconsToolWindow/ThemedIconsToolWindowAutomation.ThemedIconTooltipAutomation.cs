/*
 * Builds tooltip data for one compiled icon from the icon manager's live image source. The source,
 * its kind and its size are exposed as properties, and the kind and size are recomputed from the
 * source as it changes, for as long as the lifetime lasts.
 */
using System;
using System.Windows;
using System.Windows.Media;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.CompiledIcons;
using JetBrains.UI.Wpf;
using JetBrains.Util;

namespace JetBrains.UI.ThemedIconsToolWindow
{
  public partial class ThemedIconsToolWindowAutomation
  {
    /// <summary>
    /// View model for tooltip data: icon + type string + source size. Type: Vector/Raster/Other; Source size: #x#
    /// </summary>
    public class ThemedIconTooltipAutomation : AAutomation
    {
      public readonly string IconId;
      public readonly IProperty<ThemedIconRowAutomation.ImageSourceType> CurrentImageSourceType;

      public readonly IProperty<ImageSource> CurrentImageSource;
      public readonly string OwnerNameIfAvail;

      public readonly IProperty<Size> CurrentImageSourceSize;

      public ThemedIconTooltipAutomation(Lifetime lifetime, CompiledIconId icon, IThemedIconManager themedIconManager)
      {
        IconId = icon.ToString();
        // Type and size are both projections of the same live source that CurrentImageSource
        // exposes, so all three stay in step.
        CurrentImageSourceType = themedIconManager.Icons[icon].LiveImageSource.Select(lifetime, "GetImageSourceType", ThemedIconRowAutomation.ImageSourceToType);

        CurrentImageSource = themedIconManager.Icons[icon].LiveImageSource;
        // Size is taken from the source's Width and Height, so a 16 by 16 source gives Size(16,
        // 16).
        CurrentImageSourceSize = CurrentImageSource.Select(lifetime, "ToSize", (source) => new Size(source.Width, source.Height));

        // The icon's pack value is also the key the grouped view uses as an icon's owner name.
        OwnerNameIfAvail = icon.IconPack.Value;
      }
    }
  }
}
