/*
 * Tile view model for one icon row. It takes the row's icon id, reuses the row's live
 * current-image property instead of making a new one, and builds a tooltip model for the same icon
 * under the given lifetime.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.CompiledIcons;
using JetBrains.UI.Wpf;

namespace JetBrains.UI.ThemedIconsToolWindow
{
  public partial class ThemedIconsToolWindowAutomation
  {
    public class ThemedIconTileAutomation : AAutomation
    {
      public readonly ThemedIconTooltipAutomation Tooltip;
      public readonly IProperty<ImageSource> CurrentImage;
      public readonly CompiledIconId Icon;

      public ThemedIconTileAutomation(Lifetime lifetime, ThemedIconRowAutomation iconrow, IThemedIconManager iconman)
      {
        Icon = iconrow.IconId;
        Tooltip = new ThemedIconTooltipAutomation(lifetime, iconrow.IconId, iconman);
        CurrentImage = iconrow.CurrentImage;
      }
    }
  }
}
