/*
 * Defines a hook that fills color values into a given ColorTheme.
 */
namespace JetBrains.UI.Components.Theming
{
  public interface IThemeColorFiller
  {
    void FillColorTheme(ColorTheme theme);
  }
}
