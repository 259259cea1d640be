using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;

namespace JetBrains.VsIntegration.ActionManagement
{
  /// <summary>
  /// Where the VS action and shortcut managers keep their own bookkeeping (<see cref="VsActionManagerSettings"/>: the
  /// actions whose shortcuts were set, the conflicts, the cached map of shortcuts to VS commands): the product's settings store.
  /// </summary>
  [ShellComponent(ProgramConfigurations.VS_ADDIN)]
  public class VsActionManagerSettingsStorage
  {
    public VsActionManagerSettingsStorage([NotNull] ISettingsStore settingsStore)
    {
      SettingsStore = settingsStore;
    }

    [NotNull]
    public ISettingsStore SettingsStore { get; private set; }
  }
}
