/*
 * Adds a raw entry to the single selected storage by opening the raw-value editor on a key name
 * not yet used there. The editor is seeded with the value of the first selected entry, if there is
 * one.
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
  public class SettingsStoreView_AddEntryAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var storages = context.GetData(DataConstants.SettingsStorages);
      return storages != null && storages.IsSingle();
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var storages = context.GetData(DataConstants.SettingsStorages);
      if (storages == null || storages.IsSingle() == false)
        return;

      var storage = storages.Single();
      var settingsStorageEntries = context.GetData(StorageView.DataConstants.SettingsStorageEntries);
      var settingsStorageEntry = settingsStorageEntries != null ? settingsStorageEntries.FirstOrDefault() : null;
      // Example: with an entry keyed Foo selected, the base name is FooNew; with no entry selected
      // it is just New.
      var nameKeyBase = settingsStorageEntry != null ? settingsStorageEntry.Key + "New" : "New";
      var nameKey = nameKeyBase;
      // Each of the 256 passes appends New while the current key already holds a value, e.g. a
      // taken FooNew becomes FooNewNew, which the next pass checks again.
      for (int i = 0; i < 256; i++)
      {
        if (storage.GetObsolete(nameKey) != null)
          nameKey += "New";
      }

      var initialValue = (settingsStorageEntry != null ? settingsStorageEntry.Storage.GetObsolete(settingsStorageEntry.Key) : null) ?? "";

      StorageView.EditRawStorageValue(EternalLifetime.Instance, null, storage, nameKey, initialValue, true);
    }
  }
}
