/*
 * Exposes the current status bar colors as a pair of observable color properties.
 */
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Components.Theming
{
  public interface IStatusBarColorsManager
  {
    Pair<IProperty<EitherColor>, IProperty<EitherColor>> CurrentStatusBarColors { get; }
  }
}
