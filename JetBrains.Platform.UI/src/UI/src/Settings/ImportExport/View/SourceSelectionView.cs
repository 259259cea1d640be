/*
 * WPF view for choosing where settings are read from or written to, offered as three tabs: a
 * logical settings-store context, mounted storages and a settings file. The static constructor
 * makes CreateTemplate the template of every instance, so the tabs are built from a
 * SourceSelectionUidata model and a lifetime. Each tab builder reads the shared
 * AllModesCommon.IsForWriting flag to switch its captions, selection rules and check boxes between
 * reading and writing. Controls are tied to model properties by bidirectional bindings scoped to
 * the lifetime, including the tab index, which is bound to SelectedSourceIndex.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.UI.Extensions;
using JetBrains.Annotations;
using JetBrains.UI.src.Settings.ImportExport.Uidata;
using static JetBrains.Application.Settings.UserInterface.UserFriendlySettingsLayer;
using JetBrains.Application.Settings.Store;
using JetBrains.UI.Controls.TreeListView;
using JetBrains.UI.Wpf;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.UI.Icons;

namespace JetBrains.UI.src.Settings.ImportExport.View
{
  [ViewAttribute(ViewKind.Wpf)]
  public class SourceSelectionView : Control, IView<SourceSelectionUidata>
  {
    static SourceSelectionView()
    {
      // CreateTemplate is handed to AvalonTemplates.SetTemplate with an empty ControlTemplate, and
      // the result becomes the default Template for this type.
      TemplateProperty.OverrideMetadata(typeof (SourceSelectionView), new FrameworkPropertyMetadata(AvalonTemplates.SetTemplate<SourceSelectionUidata, SourceSelectionView>(new ControlTemplate(), CreateTemplate)));
    }

    public static UIElement CreateTemplate(JetBrains.DataFlow.Lifetime lifetime, SourceSelectionUidata uidata,
                                           SourceSelectionView view)
    {
      var tabs = new TabControl();
      // The order of these Add calls fixes the meaning of SelectedSourceIndex: 0 is the store tab,
      // 1 mounted storage and 2 the file tab. Reordering them changes what each index value
      // selects.
      tabs.Items.Add(TabStore(lifetime, uidata.Store, uidata.Common));
      tabs.Items.Add(TabMount(lifetime, uidata.MountingPoint, uidata.Common));
      tabs.Items.Add(TabFile(lifetime, uidata.FileStorage, uidata.Common));
      PropertyBinding.CreateBidirectional(lifetime, uidata.SelectedSourceIndex, tabs, Selector.SelectedIndexProperty);
      return tabs;
    }

    [NotNull]
    private static TabItem TabStore([NotNull] JetBrains.DataFlow.Lifetime lifetime,
                                    [NotNull] SourceSelectionUidata.StoreMode uidataStore,
                                    [NotNull] SourceSelectionUidata.AllModesCommon uidataCommon)
    {
      // Null arguments throw ArgumentNullException naming the parameter, before any control is
      // created.
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (uidataStore == null)
        throw new ArgumentNullException("uidataStore");
      if (uidataCommon == null)
        throw new ArgumentNullException("uidataCommon");
      var grid = new Grid();
      var tab = new TabItem {Header = "Logical SettingsStore", Content = grid};
      // The first row is a description whose wording depends on whether the page writes or reads.
      grid.AddRowChild(null, uidataCommon.IsForWriting
                               ? new TextBlock().Append("Writes settings into the logical Settings Store to be available in the specific context, using the SmartSave wherever possible.")
                               : new TextBlock().Append("Takes settings from the layered structure of the logical Settings Store, filtered to the specific context."));

      grid.AddRowChild(null, new Label {Content = "Select context:"});
      {
        var stores = new TreeListViewWithDataContext();
        // The context tree gets the '*' row size, so it is the row that stretches.
        grid.AddRowChild("*", stores);
        stores.ItemsSource = uidataStore.AvailableStores;
        // Single selection, because SelectedStore holds one store.
        stores.AllowMultiselect = false;
        stores.Columns.Add(new TreeListViewColumn
          {
            CellTemplate = AvalonTemplates.SetTemplateManually(new DataTemplate(), factory =>
            {
              factory.Type = typeof (TextBlock);
              // Each row shows the store's DisplayName.Value. The binding path comes from a lambda
              // expression, not a string.
              factory.SetBinding(TextBlock.TextProperty, new Binding().Path((SourceSelectionUidata.StoreMode.AvailableStore s) => s.DisplayName.Value));
            })
          });
        // This binding goes to the tree's SelectedItem directly, while the other bindings name a
        // dependency property.
        PropertyBinding.CreateBidirectional(lifetime, uidataStore.SelectedStore, stores.SelectedItem);
      }

      // When writing, the erase check box binds the common IsOverwritingEverythingInSource. The
      // mount and file tabs bind the same property, so toggling it on one tab changes the others.
      if (uidataCommon.IsForWriting)
      {
        CheckBox check;
        grid.AddRowChild(null, check = new CheckBox {Content = "Erase all values previously present in these contexts when writing to the Settings Store."});
        PropertyBinding.CreateBidirectional(lifetime, uidataCommon.IsOverwritingEverythingInSource, check, ToggleButton.IsCheckedProperty);
      }
      else
      {
        CheckBox check;
        grid.AddRowChild(null, check = new CheckBox {Content = "Include predefined settings when exporting from this context. Note that this applies to default settings mounted as layers by certain features, like predefined Live Templates, Search Patterns, Issue Severities and so in, but does not include default values for scalar entries defined in Settings Schema (unless they're overridden with a layer by some feature)."});
        // When reading, this check box binds the store-specific IsReadingDefaultsFromSource, which
        // only this tab offers.
        PropertyBinding.CreateBidirectional(lifetime, uidataStore.IsReadingDefaultsFromSource, check, ToggleButton.IsCheckedProperty);
      }

      return tab;
    }

    private static TabItem TabMount(JetBrains.DataFlow.Lifetime lifetime,
                                    SourceSelectionUidata.MountingPointMode uidataMount,
                                    SourceSelectionUidata.AllModesCommon uidataCommon)
    {
      var grid = new Grid();
      var tab = new TabItem {Header = "Mounted Storage", Content = grid};
      grid.AddRowChild(null, uidataCommon.IsForWriting
                               ? new TextBlock().Append("Writes settings into the specified mounted physical settings storage.")
                               : new TextBlock().Append("Takes settings which are stored in one or more mounted physical settings storages currently available to the Settings Store."));

      // The prompt matches the selection rule set a few lines below: one storage when writing, one
      // or more when reading.
      grid.AddRowChild(null, uidataCommon.IsForWriting 
                               ? new TextBlock().Append("Select one mounted storage:")
                               : new TextBlock().Append("Select one or more mounted storages:"));
      
      {
        var mounts = new TreeListViewWithDataContext();
        grid.AddRowChild("*", mounts);
        mounts.ItemsSource = uidataMount.AvailableMountPoints;
        mounts.Columns.Add(new TreeListViewColumn {DisplayMemberBinding = new Binding().Path((SourceSelectionUidata.MountingPointMode.AvailableMount ava) => ava.DisplayName)});
        // Multiselect is on only when reading. Either way the selection goes to the model as a
        // list through SelectedMountPointsForList.
        mounts.AllowMultiselect = !uidataCommon.IsForWriting;
        // Set before the binding on the next line, which targets SelectedItemsProperty and not
        // SelectedItem.
        mounts.IsSelectedItemsPropertyActive = true;
        PropertyBinding.CreateBidirectional(lifetime, uidataMount.SelectedMountPointsForList, mounts.SelectedItemsProperty);
      }

      // Only writing adds a check box here; in read mode the tab ends with the list.
      if (uidataCommon.IsForWriting)
      {
        CheckBox check;
        grid.AddRowChild(null, check = new CheckBox {Content = "Erase all values previously present in this mounted storage when writing."});
        PropertyBinding.CreateBidirectional(lifetime, uidataCommon.IsOverwritingEverythingInSource, check, ToggleButton.IsCheckedProperty);
      }

      return tab;
    }

    private static TabItem TabFile(JetBrains.DataFlow.Lifetime lifetime,
                                   SourceSelectionUidata.FileStorageMode uidataFile,
                                   SourceSelectionUidata.AllModesCommon uidataCommon)
    {
      var grid = new Grid();
      var tab = new TabItem {Header = "Settings File", Content = grid};
      grid.AddRowChild(null, uidataCommon.IsForWriting
                               ? new TextBlock().Append("Saves settings to an XML settings file.")
                               : new TextBlock().Append("Loads settings from an XML settings file on disk, UNC share, or an URI.\n\nNote: importing a settings file will overwrite your settings. You can mount a live settings file to work together with your settings instead, without applying them permanently."));

      var row = new Grid();
      grid.AddRowChild(null, row);
      {
        // Reading also accepts a URI, which matches the description row above.
        row.AddColumnChild(null, new Label {Content = uidataCommon.IsForWriting ? "Filename:" : "Filename or URI:"});
        TextBox text;
        row.AddColumnChild("*", text = new TextBox());
        PropertyBinding.CreateBidirectional(lifetime, uidataFile.FileStorageFilename, text, TextBox.TextProperty);
        // Browse runs the model's ShowBrowseFileDialogCommand; the view opens no dialog itself.
        row.AddColumnChild(null, new Button { Content = "Browse…", Command = uidataFile.ShowBrowseFileDialogCommand});
      }

      // The row variable is reused for a second grid. The first grid is already in the outer grid,
      // so reassigning the variable does not remove it.
      row = new Grid();
      grid.AddRowChild(null, row);
      {
        row.AddColumnChild(null, new Label {Content = "Mounting path in the storage:"});
        TextBox text;
        row.AddColumnChild("*", text = new TextBox());
        // The mount path is free text bound straight to FileStorageMountPath; the view does no
        // validation.
        PropertyBinding.CreateBidirectional(lifetime, uidataFile.FileStorageMountPath, text, TextBox.TextProperty);
      }

      if (uidataCommon.IsForWriting)
      {
        CheckBox check;
        grid.AddRowChild(null, check = new CheckBox {Content = "Erase all values previously present in this file when writing."});
        PropertyBinding.CreateBidirectional(lifetime, uidataCommon.IsOverwritingEverythingInSource, check, ToggleButton.IsCheckedProperty);
      }

      return tab;
    }
  }
}
