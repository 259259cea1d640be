/*
 * Resets every selected storage entry by writing null for its key in the storage that the entry
 * came from, so one invocation can touch several storages.
 */
using System.Linq;
using JetBrains.ActionManagement;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ReSharper.VSI.Misc
{
  [ActionHandler]
  public class SettingsStoreView_ResetEntryAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var settingsStorageEntries = context.GetData(StorageView.DataConstants.SettingsStorageEntries);
      // Enabled for one or more entries, unlike the edit action, which needs exactly one.
      return settingsStorageEntries != null && settingsStorageEntries.Any();
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var settingsStorageEntries = context.GetData(StorageView.DataConstants.SettingsStorageEntries);
      if (settingsStorageEntries == null)
        return;

      foreach (var settingStorageEntry in settingsStorageEntries)
      {
        settingStorageEntry.Storage.SetObsolete(settingStorageEntry.Key, null);
      }
    }
  }
}
