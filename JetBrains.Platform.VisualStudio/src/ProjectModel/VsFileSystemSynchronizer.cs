/*
 * While the SynchronizeOnFrameActivation setting is true, each change of the application's active
 * state commits pending changes in the file system tracker.
 */
using JetBrains.Application;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.UI.Application;

namespace JetBrains.VsIntegration.ProjectModel
{
  [ShellComponent]
  class VsFileSystemSynchronizer
  {
    public VsFileSystemSynchronizer(Lifetime lifetime, ISettingsStore settingsStore, 
      IIsApplicationActiveState appactive, IFileSystemTracker fileSystemTracker)
    {
      // WhenTrue gives a lifetime that ends when the setting turns false, which drops the
      // active-state subscription until the setting turns true again.
      settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide)
        .GetValueProperty(lifetime, (VsFileSystemSynchronizerSettings s) => s.SynchronizeOnFrameActivation)
        .WhenTrue(lifetime, syncLifetime => appactive.IsApplicationActive.Change.Advise_RaisingFront(syncLifetime, () => fileSystemTracker.CommitChanges()));
    }
  }
}
