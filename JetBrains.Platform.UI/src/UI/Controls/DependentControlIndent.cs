/*
 * A WPF Border whose default style adds 18 units of left padding, indenting whatever control it
 * wraps.
 */
using System.Windows;
using System.Windows.Controls;

namespace JetBrains.UI.Controls
{
  public class DependentControlIndent : Border
  {
    public DependentControlIndent()
    {
    }

    public DependentControlIndent(UIElement child)
    {
      Child = child;
    }

    static DependentControlIndent()
    {
      // The override sets the default style, so every instance gets the padding unless a Style is
      // assigned directly, which replaces it.
      StyleProperty.OverrideMetadata(typeof(DependentControlIndent), new FrameworkPropertyMetadata(
          new Style
            {
              Setters =
                {
                  new Setter(PaddingProperty, new Thickness(18, 0, 0, 0))
                }
            }));
    }
  }
}
