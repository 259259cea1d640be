/*
 * Builds a WPF dashboard panel that summarizes the settings store and offers buttons that open its
 * detailed windows. Create fills one Grid with rows: a title, then a button and a caption for
 * storages, mount points, schema, settings store and import/export, and finally a filler row. Each
 * button gets its command from one ActionManagerCommandBindings scope attached to the grid, and
 * those commands reach the action handlers declared below. Each handler looks up a shared
 * component and shows one window. The storage and mount counts stay live for the given lifetime by
 * recomputing on list add/remove events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.ActionSystem.ActionManager.Avalon;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.Controls;
using JetBrains.UI.Avalon.Controls;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using Microsoft.Win32;
using System.Windows.Shapes;
using Action = System.Action;

namespace JetBrains.ReSharper.VSI.Misc
{
  public static class DashboardView
  {
    /// <summary>
    /// Rows are added in the order of these calls, so reordering the calls reorders the dashboard;
    /// every subscription made here is bounded by the lifetime passed in.
    /// </summary>
    public static UIElement Create(
        Lifetime lifetime,
        IListEvents<ISettingsStorage> storages,
        IListEvents<ISettingsStorageMountPoint> mounts,
        SettingsSchema schema,
        IShortcutManager shortcutman,
        IActionManager actionman,
        IThreading threading)
    {
      var xaml = new Grid { Background = SystemColors.WindowBrush };

      // The buttons created by the section helpers take their commands from this same scope, and
      // SetDefine attaches the scope to the root grid.
      var cmdscope = new ActionManagerCommandBindings(
          lifetime, shortcutman, actionman, threading);
      ActionManagerCommandBindingsBehavior.SetDefine(xaml, cmdscope);

      xaml.AddRowChild(null,
          new TextBlock().Append("Settings Store Dashboard"));
      Create_Storages(
          lifetime, storages, mounts, xaml, cmdscope);
      Create_MountPoints(
          lifetime, mounts, xaml, cmdscope);
      Create_Schema(
          lifetime, schema,
          xaml, cmdscope);
      Create_SettingsStore(
          lifetime, schema,
          xaml, cmdscope);
      Create_ImportExport(
          lifetime, schema, storages, mounts,
          xaml, cmdscope);
      // The star-sized filler row takes the remaining height, so the rows above keep their natural
      // size.
      xaml.AddRowChild("*", new Rectangle());

      return xaml;
    }

    /// <summary>
    /// Adds the storages button and a caption with two live numbers: how many storages exist and
    /// how many of them are the storage of some mount point.
    /// </summary>
    private static void Create_Storages(
        Lifetime lifetime,
        IListEvents<ISettingsStorage> storages,
        IListEvents<ISettingsStorageMountPoint> mounts,
        Grid grid,
        ActionManagerCommandBindings cmdscope)
    {
      // This section looks its command up by string id, while the other sections pass the handler
      // type to the generic overload.
      grid.AddRowChild(null,
          new Button
            {
              Content = "_Storages",
              Command = cmdscope.GetCommand("SettingsStoreView.OpenStoragesWindow"),
              HorizontalAlignment = HorizontalAlignment.Left
            });

      // Holds the number of known storages that currently back at least one mount point; update
      // recomputes it.
      IProperty<int> propCountStoragesMounted =
          new Property<int>(lifetime, "CountStoragesMounted");
      JetHashSet<ISettingsStorage> hashStoragesMounted =
          new JetHashSet<ISettingsStorage>();
      // Each mount adds its storage under the mount's own lifetime, so the set's entries follow
      // the mounts.
      mounts.ForEachItem(lifetime,
          delegate(Lifetime lifeMount, ISettingsStorageMountPoint mount)
          {
            hashStoragesMounted.Add(lifeMount, mount.Storage);
          });

      // Counts storages found in the set. For example, with 3 storages and 2 mounts that both use
      // the same storage, the set holds one storage and the value is 1, because a storage mounted
      // twice still counts once.
      Action update =
          delegate { propCountStoragesMounted.Value = storages.Count(storage => hashStoragesMounted.Contains(storage)); };
      // Runs once now so the property is correct before any add/remove event fires.
      update();
      // Both lists are watched because adding or removing either a storage or a mount can change
      // the mounted count.
      storages.AddRemove.Advise_NoAcknowledgement(lifetime, update);
      mounts.AddRemove.Advise_NoAcknowledgement(lifetime, update);

      // Both counts become strings with the "N0" format, which uses the current culture; in en-US,
      // 1234 shows as "1,234".
      IProperty<string>
          csollection =
                  storages.CreateCount(lifetime)
                          .Select(lifetime, "ToString", n => n.ToString("N0")),
          csmounted =
                  propCountStoragesMounted
                          .Select(lifetime, "ToString", n => n.ToString("N0"));

      // The caption mixes plain text with two navy runs in the editor font, each bound to one of
      // the string properties above, so the sentence updates as the counts change.
      grid.AddRowChild(null,
          new TextBlock()
              .Append("There are ")
              .Append(new RunBindable { Foreground = Brushes.Navy }
                          .SetEditorFontC()
                          .BindFrom(lifetime, csollection))
              .Append(" storages available for mounting into the settings store, ")
              .Append(new RunBindable { Foreground = Brushes.Navy }
                          .SetEditorFontC()
                          .BindFrom(lifetime, csmounted))
              .Append(" of them actually mounted."));
    }

    /// <summary>
    /// Adds the mount points button and a caption whose number is bound to the live count of the
    /// mounts list.
    /// </summary>
    private static void Create_MountPoints(
        Lifetime lifetime,
        IListEvents<ISettingsStorageMountPoint> mounts,
        Grid grid,
        ActionManagerCommandBindings cmdscope)
    {
      grid.AddRowChild(null,
          new Button
            {
              Content = "_Mounting Points",
              Command = cmdscope.GetCommand<SettingsStoreView_OpenMountPointsWindowAction>(),
              HorizontalAlignment = HorizontalAlignment.Left
            });

      var csmounts =
          mounts.CreateCount(lifetime)
                .Select(lifetime, "ToString", n => n.ToString("N0"));

      grid.AddRowChild(null,
          new TextBlock()
              .Append("There are ")
              .Append(new RunBindable { Foreground = Brushes.Navy }
                          .SetEditorFontC()
                          .BindFrom(lifetime, csmounts))
              .Append(" mounting points registered with settings store."));
    }

    /// <summary>
    /// Adds a plain button and caption for the schema window; unlike the first two sections, it
    /// shows no live data.
    /// </summary>
    private static void Create_Schema(
        Lifetime lifetime,
        SettingsSchema schema,
        Grid grid,
        ActionManagerCommandBindings cmdscope)
    {
      grid.AddRowChild(null,
          new Button
            {
              Content = "Schema",
              Command = cmdscope.GetCommand<SettingsStoreView_OpenSchemaWindowAction>(),
              HorizontalAlignment = HorizontalAlignment.Left
            });

      grid.AddRowChild(null,
          new TextBlock().Append(
              "Settings Schema defines the logical structure of the settings store."));
    }

    private static void Create_SettingsStore(
        Lifetime lifetime,
        SettingsSchema schema,
        Grid grid,
        ActionManagerCommandBindings cmdscope)
    {
      grid.AddRowChild(null,
          new Button
            {
              Content = "Settings Store",
              Command = cmdscope.GetCommand<SettingsStoreView_OpenSettingsStoreWindowAction>(),
              HorizontalAlignment = HorizontalAlignment.Left
            });
      grid.AddRowChild(null,
          new TextBlock().Append(
              "Browses the values defined in the Settings Store against the Settings Store Schema."));
    }

    private static void Create_ImportExport(
        Lifetime lifetime,
        SettingsSchema schema,
        IListEvents<ISettingsStorage> storages,
        IListEvents<ISettingsStorageMountPoint> mounts,
        Grid grid,
        ActionManagerCommandBindings cmdscope)
    {
      grid.AddRowChild(null,
          new Button
            {
              Content = "Import & Export",
              Command = cmdscope.GetCommand<SettingsStoreView_OpenImportExportWindowAction>(),
              HorizontalAlignment = HorizontalAlignment.Left
            });

      grid.AddRowChild(null,
          new TextBlock().Append(
              "Imports and exports settings between in-memory store, individual storages, and disk files."));
    }
  }


  /// <summary>
  /// Update returns true, so the action is always available. Execute resolves the shared
  /// SettingsStoreViewToolWindowStoragesView component and shows its storages window. The four
  /// handlers below follow the same pattern and differ only in which window they open.
  /// </summary>
  [ActionHandler]
  public class SettingsStoreView_OpenStoragesWindowAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context,
                               ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return true;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      PlatformObsoleteStatics.Instance.GetComponent
          <SettingsStoreViewToolWindowStoragesView>()
          .OpenStoragesWindow().Show(true);
    }
  }

  /// <summary>
  /// Opens the mount points window through the same shared component.
  /// </summary>
  [ActionHandler]
  public class SettingsStoreView_OpenMountPointsWindowAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context,
                               ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return true;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      PlatformObsoleteStatics.Instance.GetComponent
          <SettingsStoreViewToolWindowStoragesView>()
          .OpenMountPointsWindow().Show(true);
    }
  }

  /// <summary>
  /// Opens the schema window through the same shared component.
  /// </summary>
  [ActionHandler]
  public class SettingsStoreView_OpenSchemaWindowAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context,
                               ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return true;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      PlatformObsoleteStatics.Instance.GetComponent
          <SettingsStoreViewToolWindowStoragesView>()
          .OpenSchemaWindow().Show(true);
    }
  }

  /// <summary>
  /// Opens the settings store browser window through the same shared component.
  /// </summary>
  [ActionHandler]
  public class SettingsStoreView_OpenSettingsStoreWindowAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context,
                               ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return true;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      PlatformObsoleteStatics.Instance.GetComponent
          <SettingsStoreViewToolWindowStoragesView>()
          .OpenSettingsStoreWindow().Show(true);
    }
  }

  /// <summary>
  /// Opens the import/export window through the same shared component.
  /// </summary>
  [ActionHandler]
  public class SettingsStoreView_OpenImportExportWindowAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context,
                               ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return true;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      PlatformObsoleteStatics.Instance.GetComponent
          <SettingsStoreViewToolWindowStoragesView>()
          .OpenImportExportWindow().Show(true);
    }
  }
}
