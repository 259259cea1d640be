/*
 * A toggle button whose default style is keyed by its own type, so a theme can give it a separate
 * template.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace JetBrains.UI.Controls.Misc
{
  public class TreeToggleButton : ToggleButton
  {
    static TreeToggleButton()
    {
      DefaultStyleKeyProperty.OverrideMetadata(typeof (TreeToggleButton),
        new FrameworkPropertyMetadata(typeof (TreeToggleButton)));
    }
  }
}
