/*
 * Publishes the settings storages and mount points selected in a tree list view as data-context
 * values, and defines action handlers that read them. Three data rules stay registered for the
 * passed lifetime: two filter the tree's selected items by type, and a third derives storages from
 * whatever mount points the context holds, through each mount's Storage. Each rule answers null
 * instead of an empty list, so the Update methods below, which only test for null, disable their
 * actions when nothing suitable is selected. The open-storage handler gets the window-creating
 * shell component and opens one window per selected storage.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.DataFlow;
using JetBrains.UI.Controls.TreeListView;
using JetBrains.Util;
using JetBrains.Util.Special;
using NotNull = JetBrains.Annotations.NotNullAttribute;

namespace JetBrains.ReSharper.VSI.Misc
{
  [ShellComponent]
  public class DataConstants
  {
    [NotNull]
    public static readonly DataConstant<IList<ISettingsStorage>> SettingsStorages = new DataConstant<IList<ISettingsStorage>>("SettingsStorages");

    [NotNull]
    public static readonly DataConstant<IList<ISettingsStorageMountPoint>> SettingsStorageMountPoints = new DataConstant<IList<ISettingsStorageMountPoint>>("SettingsStorageMountPoints");

    public DataConstants(Lifetime lifetime, DataContexts contexts)
    {
      contexts.RegisterDataRule(
        lifetime,
        datarulename: "SettingsStoragesFromTreeNodes",
        providedConstant: SettingsStorages,
        getter: context =>
          {
            var selectedItems = context.GetData(TreeListViewWithDataContext.DataConstants.SelectedItems);
            if (selectedItems == null || selectedItems.IsEmpty())
              return null;

            // Mixed selections keep only the storage nodes; a selection with no storage nodes
            // yields null below rather than an empty list.
            var storages = selectedItems.OfType<ISettingsStorage>().ToList();
            if (storages.Any() == false)
              return null;
            return storages;
          });

      contexts.RegisterDataRule(
        lifetime,
        datarulename: "SettingsStorageMountPointsFromTreeNodes",
        providedConstant: SettingsStorageMountPoints,
        getter: context =>
          {
            var selectedItems = context.GetData(TreeListViewWithDataContext.DataConstants.SelectedItems);
            if (selectedItems == null || selectedItems.IsEmpty())
              return null;

            var mounts = selectedItems.OfType<ISettingsStorageMountPoint>().ToList();
            if (mounts.Any() == false)
              return null;
            return mounts;
          });

      contexts.RegisterDataRule(
        lifetime,
        datarulename: "SettingsStoragesFromMountPoints",
        providedConstant: SettingsStorages,
        getter: context =>
          {
            // Reads the value produced by the mount-point rule, so a selection of mount points can
            // also supply SettingsStorages.
            var mounts = context.GetData(SettingsStorageMountPoints);
            if (mounts == null || mounts.IsEmpty())
              return null;

            return mounts.Select(mount => mount.Storage).ToList();
          });
    }
  }

  [ActionHandler]
  public class SettingsStoreView_OpenStorageAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // Enabled whenever storages are available, whether selected directly or reached through
      // selected mount points.
      return context.GetData(DataConstants.SettingsStorages) != null;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var toolWindowInstance = PlatformObsoleteStatics.Instance.GetComponent<SettingsStoreViewToolWindowStoragesView>();

      var storages = context.GetData(DataConstants.SettingsStorages);
      if (storages == null)
        return;

      // ReSharper disable once AssignNullToNotNullAttribute
      var windows =
        storages
          .Select(toolWindowInstance.OpenStorageWindow);

      // Select is lazy and LastOrDefault enumerates all of it, so a window is opened for every
      // selected storage, yet only the last one gets Show called.
      windows.LastOrDefault().WithNotNull(wnd => wnd.Show(true));
    }
  }

  [ActionHandler]
  public class SettingsStoreView_OpenMountPointAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var storages = context.GetData(DataConstants.SettingsStorages);
      return storages != null;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var toolWindowInstance = PlatformObsoleteStatics.Instance.GetComponent<SettingsStoreViewToolWindowStoragesView>();

      var mounts = context.GetData(DataConstants.SettingsStorageMountPoints);
      if (mounts == null)
        return;

      MessageBox.ShowError("Not Implemented.");
    }
  }
}
