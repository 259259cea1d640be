/*
 * Opens several kinds of settings-inspection window as instances of one multi-instance tool-window
 * class. Each Open method registers an instance with the tool-window manager under the component's
 * lifetime. It passes a factory that builds the WPF content from the injected storages, mounts,
 * schema, store and services. Only the dashboard is cached; every other method registers a new
 * window on each call. Callers receive the instance and call Show themselves, as the action
 * handlers do.
 */
using System;
using System.Windows;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Communication;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.DataFlow;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.src.Settings.ImportExport.Model;
using JetBrains.UI.src.Settings.ImportExport.Uidata;
using JetBrains.UI.src.Settings.ImportExport.View;
using JetBrains.UI.ToolWindowManagement;
using JetBrains.Util;

namespace JetBrains.ReSharper.VSI.Misc
{
  [ShellComponent]
  public class SettingsStoreViewToolWindowStoragesView
  {
    /// <summary>
    /// Dashboard instance kept for reuse; it is null before the first open and is reset once its
    /// lifetime has ended.
    /// </summary>
    [CanBeNull]
    private ToolWindowInstance myLastToolWindowInstance;

    #region Dependency Injection

    [NotNull]
    private readonly Lifetime myLifetime;

    [NotNull]
    private readonly ToolWindowManager myToolWindowManager;

    [NotNull]
    private readonly SettingsStoreViewToolWindow myToolWindow;

    [NotNull]
    private readonly IActionBarManager myActionBarManager;

    [NotNull]
    private readonly IShellLocks myLocks;

    [NotNull, ItemNotNull]
    private readonly IListEvents<ISettingsStorage> myStorages;

    [NotNull, ItemNotNull]
    private readonly IListEvents<ISettingsStorageMountPoint> myMounts;

    [NotNull]
    private readonly SettingsSchema mySchema;

    [NotNull]
    private readonly ISettingsStore mySettingsStore;

    [NotNull]
    private readonly WebProxySettingsReader myWebProxySettingsReader;

    [NotNull]
    private readonly IShortcutManager myShortcutManager;

    [NotNull]
    private readonly IActionManager myActionManager;

    #endregion

    [NotNull]
    public ToolWindowInstance OpenDashboardWindow()
    {
      // A closed dashboard leaves a terminated lifetime behind; dropping it here makes the next
      // block register a fresh instance instead of returning a dead window.
      if (myLastToolWindowInstance != null && myLastToolWindowInstance.Lifetime.IsTerminated)
      {
         myLastToolWindowInstance = null; 
      }

      if (myLastToolWindowInstance == null)
      {
        // The dashboard content is built with the component lifetime, not with the per-instance
        // lifetime that the factory receives.
        myLastToolWindowInstance = myToolWindowManager.Classes[myToolWindow].RegisterInstance(
          myLifetime,
          "Settings Dashboard",
          icon: null,
          contentFactory:
            (lifeInstance, instance) =>
            DashboardView.Create(myLifetime, myStorages, myMounts, mySchema, myShortcutManager, myActionManager, myLocks));
      }

      return myLastToolWindowInstance;
      
    }    
    
    [NotNull]
    public ToolWindowInstance OpenStoragesWindow()
    {
      // Not cached: each call registers and returns another Storages window.
      return myToolWindowManager.Classes[myToolWindow].RegisterInstance(
        myLifetime,
        "Storages",
        icon: null,
        contentFactory: (lifeInstance, instance) => StoragesView.Create(myLifetime, myStorages, myActionBarManager));
    }

    [NotNull]
    public ToolWindowInstance OpenMountPointsWindow()
    {
      return myToolWindowManager.Classes[myToolWindow].RegisterInstance(
        myLifetime,
        "Mounting Points",
        icon: null,
        contentFactory: (lifeInstance, instance) => MountPointsView.Create(myLifetime, myMounts, myActionBarManager));
    }

    [NotNull]
    public ToolWindowInstance OpenSchemaWindow()
    {
      // Passes no settings store, unlike the Settings Store window below, which shows the same
      // schema together with mySettingsStore.
      return myToolWindowManager.Classes[myToolWindow].RegisterInstance(
        myLifetime,
        "Schema",
        icon: null,
        contentFactory: (lifeInstance, instance) => SettingsSchemaView.Create(myLifetime, mySchema, null, myLocks));
    }

    [NotNull]
    public ToolWindowInstance OpenStorageWindow([NotNull] ISettingsStorage storage)
    {
      // Both the title and the content factory dereference storage, so null is rejected up front.
      if (storage == null) throw new ArgumentNullException("storage");

      // Unlike most windows here, the storage view is tied to the instance lifetime, and it gets
      // its own IsHierarchical property, created with the value true and living as long as that
      // lifetime.
      return myToolWindowManager.Classes[myToolWindow].RegisterInstance(
        myLifetime,
        icon: null,
        title: storage.Name.QuoteIfNeeded() + " Storage",
        contentFactory:
          (lifetime, instance) =>
          (UIElement) StorageView.Create(lifetime, storage, new Property<bool>(lifetime, "IsHierarchical", true), myLocks,myActionBarManager));
    }

    [NotNull]
    public ToolWindowInstance OpenSettingsStoreWindow()
    {
      return myToolWindowManager.Classes[myToolWindow].RegisterInstance(
        myLifetime,
        "Settings Store",
        icon: null,
        contentFactory: (lifeInstance, instance) => SettingsSchemaView.Create(myLifetime, mySchema, mySettingsStore, myLocks));
    }

    [NotNull]
    public ToolWindowInstance OpenImportExportWindow()
    {
      return myToolWindowManager.Classes[myToolWindow].RegisterInstance(
        myLifetime,
        "Import & Export",
        icon: null,
        contentFactory: (lifeInstance, instance) =>
          {
            // The wizard model and its UI data use the instance lifetime, so they end with this
            // window rather than with the component.
            var importExportModel = new ImportExportWizardModel(lifeInstance, mySettingsStore, myWebProxySettingsReader, myLocks);
            var control = new ImportExportWizardView
              {
                DataContext = new ImportExportWizardUidata(lifeInstance, importExportModel, myActionBarManager)
              };

            return (UIElement) control;
          });
    }
  }
}
