/*
 * Builds a panel for browsing settings-storage mount points, stacking a toolbar, a search box and
 * a sortable multi-column list in one grid. Create assembles the panel and hands the caller's
 * mount list to the list control as its items, while Create_MountsList defines the columns on its
 * own so the list can be built apart from the panel. The search box's handler replaces the list's
 * filter on each search, matching the text against several mount fields and metadata entries. The
 * cell templates read metadata through properties obtained with GetOrCreateProperty, tied to the
 * lifetime each template is given.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.Controls;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.UI.Controls.Misc;
using JetBrains.UI.Controls.TreeListView;
using JetBrains.UI.Extensions;
using JetBrains.Util;

namespace JetBrains.ReSharper.VSI.Misc
{
  public static class MountPointsView
  {
    /// <summary>
    /// Returns the grid as the whole panel; the list, its filter and the search handler are created
    /// here and captured by the closure, so each call yields an independent panel.
    /// </summary>
    [NotNull]
    public static UIElement Create([NotNull] Lifetime lifetime, [NotNull] IListEvents<ISettingsStorageMountPoint> mounts, [NotNull] IActionBarManager barman)
    {
      // All three arguments are checked before any control is created, so a null argument fails
      // fast without leaving a partly built grid.
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (mounts == null) throw new ArgumentNullException("mounts");
      if (barman == null) throw new ArgumentNullException("barman");

      var grid = new Grid();

      // The action bar is looked up by this toolbar id and given the grid as its owning control;
      // it is added before the search box and the list.
      grid.AddRowChild(null, barman.CreateActionBarForAvalonControl(lifetime, "SettingsStoreView.MountPoints.Toolbar", grid));

      var list = Create_MountsList();
      // The caller's mount list itself is set as the item source.
      list.ItemsSource = mounts;

      grid.AddRowChild(null, new SearchTextBox
      {
        SearchBehavior = (sender, args) =>
        {
          // An empty search sets the filter to null, which removes filtering. Otherwise a mount
          // passes if any of six strings contains the text, ignoring case. Missing metadata falls
          // back to "" or the empty path's FullPath, so IndexOf never runs on null. Example: text
          // "abc" matches a mount named "xAbCy", since IndexOf returns 1.
          list.FilterDescriptor = args.SearchText.IsEmpty()
            ? (IFilterDescriptor)null
            : new DelegateFilterDescriptor<ISettingsStorageMountPoint>(
              item =>
              new[]
              {
                item.Name,
                item.Flags.ToString(),
                item.PathInStorage.ToString(),
                item.Metadata.TryGet(UserFriendlySettingsLayers.DisplayName) ?? "",
                item.Metadata.TryGet(UserFriendlySettingsLayers.Origin) ?? "",
                (item.Metadata.TryGet(UserFriendlySettingsLayers.DiskFilePath) ?? FileSystemPath.Empty).FullPath
              }.Any(s => s.IndexOf(args.SearchText, StringComparison.OrdinalIgnoreCase) >= 0));
        }
      });

      // The list is added last with "*" as its row size.
      grid.AddRowChild("*", list);
      return grid;
    }

    /// <summary>
    /// Defines eight columns, each sorted by the IComparable sort descriptor.
    /// </summary>
    public static TreeListViewWithDataContext Create_MountsList()
    {
      // Display Name, Storage File and Origin use cell templates bound to metadata properties for
      // the template's lifetime. Display Name shows the mount's Name when the stored value is
      // empty. Storage File shows the empty path's FullPath when no path is set, and Origin shows
      // "" for null.
      return new TreeListViewWithDataContext
             {
               Columns =
               {
                 new TreeListViewColumn
                 {
                   // Plain columns such as this one bind directly to a property of the mount point
                   // through a typed binding.
                   Header = "Name", SortDescriptor = SortDescriptor.IComparableSortDescriptor, DisplayMemberBinding = Bindings.Create((ISettingsStorageMountPoint mp) => mp.Name)
                 },
                 new TreeListViewColumn
                 {
                   Header = "Display Name", SortDescriptor = SortDescriptor.IComparableSortDescriptor,
                   CellTemplate = new DataTemplate().SetTemplate<ISettingsStorageMountPoint, UIElement>((lifetime, mount, templatedParent) => new TextBlock(
                     new RunBindable().BindFrom(
                       mount.Metadata.GetOrCreateProperty(UserFriendlySettingsLayers.DisplayName, (string)null), lifetime, s => s.IsEmpty()
                                                                                                  ? mount.Name
                                                                                                  : s)))
                 },
                 new TreeListViewColumn { Header = "Flags", SortDescriptor = SortDescriptor.IComparableSortDescriptor, DisplayMemberBinding = Bindings.Create((ISettingsStorageMountPoint mp) => mp.Flags) },
                 new TreeListViewColumn { Header = "Priority", SortDescriptor = SortDescriptor.IComparableSortDescriptor, DisplayMemberBinding = Bindings.Create((ISettingsStorageMountPoint mp) => mp.Priority) },
                 new TreeListViewColumn { Header = "Storage Name", SortDescriptor = SortDescriptor.IComparableSortDescriptor, DisplayMemberBinding = Bindings.Create((ISettingsStorageMountPoint mp) => mp.Storage.Name) },
                 new TreeListViewColumn
                 {
                   Header = "Storage File", SortDescriptor = SortDescriptor.IComparableSortDescriptor,
                   CellTemplate = new DataTemplate().SetTemplate<ISettingsStorageMountPoint, UIElement>((lifetime, mount, templatedParent) => new TextBlock(
                     new RunBindable().BindFrom(
                       mount.Metadata.GetOrCreateProperty(UserFriendlySettingsLayers.DiskFilePath, (FileSystemPath)null), lifetime, path => (path ?? FileSystemPath.Empty).FullPath)))
                 },
                 new TreeListViewColumn
                 {
                   Header = "Origin", SortDescriptor = SortDescriptor.IComparableSortDescriptor,
                   CellTemplate = new DataTemplate().SetTemplate<ISettingsStorageMountPoint, UIElement>((lifetime, mount, templatedParent) => new TextBlock(
                     new RunBindable().BindFrom(
                       mount.Metadata.GetOrCreateProperty(UserFriendlySettingsLayers.Origin, (string)null), lifetime, s => s ?? "")))
                 },
                 new TreeListViewColumn
                 {
                   Header = "Path in Storage", SortDescriptor = SortDescriptor.IComparableSortDescriptor, DisplayMemberBinding = Bindings.Create((ISettingsStorageMountPoint mp) => mp.PathInStorage.Value)
                 }
               }
             };
    }
  }
}
