/*
 * Builds a panel for browsing settings storages: a toolbar, a search box and a one-column list in
 * a grid. Create wires the caller's storage list into the list control and rebuilds the filter on
 * each search. Create_StoragesList defines the single sortable column, bound to each storage's
 * Name.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Storage;
using JetBrains.DataFlow;
using JetBrains.Reflection;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.UI.Controls.Misc;
using JetBrains.UI.Controls.TreeListView;
using JetBrains.Util;

namespace JetBrains.ReSharper.VSI.Misc
{
  public static class StoragesView
  {
    /// <summary>
    /// Returns the grid; each call builds a separate list, filter handler and toolbar bound to the
    /// given lifetime.
    /// </summary>
    [NotNull]
    public static UIElement Create([NotNull] Lifetime lifetime, [NotNull] IListEvents<ISettingsStorage> storages, [NotNull] IActionBarManager barman)
    {
      // The arguments are checked first, so a null one throws before any control is made.
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (storages == null) throw new ArgumentNullException("storages");
      if (barman == null) throw new ArgumentNullException("barman");

      var grid = new Grid();

      // The toolbar is looked up by this id, with the grid as its owning control.
      grid.AddRowChild(null, barman.CreateActionBarForAvalonControl(lifetime, "SettingsStoreView.Storages.Toolbar", grid));

      var list = Create_StoragesList();
      list.ItemsSource = storages;

      grid.AddRowChild(null, new SearchTextBox
      {
        SearchBehavior = (sender, args) =>
        {
          // An empty search clears the filter. Otherwise only the storage Name is tested,
          // case-insensitively; "Glob" matches a storage named "GlobalSettings".
          list.FilterDescriptor = args.SearchText.IsEmpty() 
            ? (IFilterDescriptor)null
            : new DelegateFilterDescriptor<ISettingsStorage>(item => new[] { item.Name }.Any(s => s.IndexOf(args.SearchText, StringComparison.OrdinalIgnoreCase) >= 0));
        }
      });
            
      // The list is added last with "*" as its row size.
      grid.AddRowChild("*", list);
      return grid;
    }

    public static TreeListViewWithDataContext Create_StoragesList()
    {
      return new TreeListViewWithDataContext
             {
               Columns =
               {
                 new TreeListViewColumn
                 {
                   // The binding path "(0)" is filled with the member info that GetInstanceMember
                   // takes from the lambda, so the Name property is named through an expression
                   // rather than a string.
                   Header = "Storage Name",
                   SortDescriptor = SortDescriptor.IComparableSortDescriptor,

                   DisplayMemberBinding = new System.Windows.Data.Binding
                                          {
                                            Path = new PropertyPath("(0)", ReflectionExtensions.GetInstanceMember((ISettingsStorage s) => s.Name))
                                          }
                 }
               }
             };
    }
  }
}
