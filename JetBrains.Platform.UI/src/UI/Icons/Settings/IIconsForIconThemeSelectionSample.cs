using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.UI.Icons.Settings
{
  /// <summary>
  /// Viewmodel for icon theme selection
  /// </summary>
  public interface IIconsForIconThemeSelectionSample
  {
    /// <summary>
    /// Gently provides some icons ids for sample purpose (to demonstrate icons in icon theme updates)
    /// </summary>
    IEnumerable<IconId> SampleIcons { get; }
  }
}
