/*
 * Immutable snapshot of whether dependent settings are active, together with how dirty they are
 * and whether they are at their defaults.
 */
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Util;

namespace JetBrains.UI.Options
{
  public class DependentSettingsState
  {
    public readonly bool IsActive;
    public readonly Dirtiness Dirtiness;
    public readonly Defaultness Defaultness;

    public DependentSettingsState(bool isActive, Dirtiness dirtiness, Defaultness defaultness)
    {
      IsActive = isActive;
      Dirtiness = dirtiness;
      Defaultness = defaultness;
    }

    /// <summary>
    /// Shared inactive state with everything clean and at its defaults, for use where no dependent
    /// settings apply.
    /// </summary>
    [NotNull]
    public static readonly DependentSettingsState Empty = new DependentSettingsState(false, Dirtiness.AllClean, Defaultness.AllInDefault);
  }
}
