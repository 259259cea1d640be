/*
 * Strip item whose colour theme can be read and assigned.
 */
using JetBrains.UI.Components.Theming;

namespace JetBrains.ActionManagement
{
  public interface IThemedStripItem
  {
    ColorTheme ColorTheme { get; set; }
  }
}
