/*
 * Looks up a drawing Color by name for painting rich text.
 */
using System.Drawing;

namespace JetBrains.CommonControls.ActiveRichText
{
  public interface IColorScheme
  {
    Color GetColor(string name);
  }
}
