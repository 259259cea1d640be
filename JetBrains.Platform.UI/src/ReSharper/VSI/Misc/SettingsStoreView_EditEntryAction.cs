/*
 * Edits exactly one selected storage entry by opening the raw-value editor on that entry's own
 * storage and key, filled with its current value.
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
  public class SettingsStoreView_EditEntryAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var settingsStorageEntries = context.GetData(StorageView.DataConstants.SettingsStorageEntries);
      // Disabled for zero or several selected entries; Execute repeats this check and returns
      // silently if it fails.
      return settingsStorageEntries != null && settingsStorageEntries.IsSingle();
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var settingsStorageEntries = context.GetData(StorageView.DataConstants.SettingsStorageEntries);
      if (settingsStorageEntries == null || settingsStorageEntries.IsSingle() == false)
        return;

      var settingStorageEntry = settingsStorageEntries.Single();
      var value = settingStorageEntry.Storage.GetObsolete(settingStorageEntry.Key);

      // An absent value is edited as an empty string; the final argument is false here, whereas
      // the add action passes true.
      StorageView.EditRawStorageValue(EternalLifetime.Instance, null, settingStorageEntry.Storage, settingStorageEntry.Key, value ?? "", false);
    }
  }
}
