using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.Icons.Settings
{
  /// <summary>
  /// Suggests an ordered stack of icon theme aspects from state such as a dark theme; the property
  /// updates when that state changes.
  /// </summary>
  public interface IThemedIconThemeOracle
  {
    /// <summary>
    /// returns suggested IconThemeAspect stack based on <see cref="IThemedIconThemeOracle"/> state information
    /// (isDark theme, etc ...)
    /// </summary>
    [NotNull]
    IProperty<IconThemeAspect[]> SuggestedIconTheme { get; }
  }
}
