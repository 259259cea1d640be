/*
 * A WPF settings-layers dialog and a selectable tree of settings keys. The dialog renames a layer
 * in place: when the name box appears it saves the current text, Escape puts that text back, and
 * Enter or losing focus ends rename mode. Double-clicking a row runs the edit command, and a
 * selection change leaves only the newly selected row selected. The dialog closes when the data
 * context's CloseRequested signal fires. The nested view builds a WinForms action bar inside its
 * WPF host and paints it flat, and SettingsSnapshotTreeModel builds ItemModel trees from a
 * snapshot or a schema and lists the selected keys with the index values of their ancestors.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using Key = System.Windows.Input.Key;
using System.Windows.Markup;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.UI.Controls;
using JetBrains.UI.Extensions;
using JetBrains.UI.Resources;
using JetBrains.Util;
using JetBrains.Util.Special;
using FontFamily = System.Windows.Media.FontFamily;
using FontStyle = System.Drawing.FontStyle;
using SystemFonts = System.Drawing.SystemFonts;
using SystemColors = System.Drawing.SystemColors;
using Panel = System.Windows.Forms.Panel;
using ProfessionalColorTable = System.Windows.Forms.ProfessionalColorTable;

namespace JetBrains.UI.Options.OptionsDialog2 {
  /// <summary>
  ///   Interaction logic for SettingsLayersDialog.xaml
  /// </summary>
  public partial class SettingsLayersDialog
  {
    /// <summary>
    /// Holds the layer name as it was when the rename box last became visible; Escape writes it
    /// back. It stays null until the box has been shown once.
    /// </summary>
    private string backUpSettingsLayerName;

    public SettingsLayersDialog() {
      WindowStyles.SetCanMaximize(this, false);
      WindowStyles.SetCanMinimize(this, false);

      InitializeComponent();
      Loaded += OnLoaded;
      // Registers ActionBarViewFlat as the view for ActionBarAutomation data in this window's
      // resources, so action bars in the dialog get the flat styling below.
      AvalonTemplates.RegisterView<ActionBarAutomation, ActionBarViewFlat>(Resources);
    }

    private void OnLoaded(object sender, RoutedEventArgs e) {
      listBoxSettingsLayers.Focus();
    }

    /// <summary>
    /// The DataContext is read once, here. If it is still null at this point, no close subscription
    /// is made and CloseRequested will not close the window. The subscription ends with the data's
    /// Lifetime.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e) {
      base.OnSourceInitialized(e);
      var uidata = (SettingsLayersDialogUidata)DataContext;
      // Close also when ESCAPE key is pressed
      if (uidata != null) uidata.CloseRequested.Advise(uidata.Lifetime, x => Close());
    }

    #region Events for renaming settings layers

    /// <summary>
    /// Reacts only when the box turns visible. Hiding it does nothing, so the saved name survives
    /// until the next rename starts. Selecting all text lets the user type a new name over the old
    /// one.
    /// </summary>
    private void OnTextBoxSettingsNameIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
      var textBox = (TextBox)sender;
      if (!textBox.IsVisible) return;
      backUpSettingsLayerName = textBox.Text;
      textBox.SelectAll();
      textBox.Focus();
    }

    /// <summary>
    /// Leaving the box ends rename mode and keeps whatever was typed. This handler does not check
    /// for a null DataContext or a missing selected layer.
    /// </summary>
    private void OnTextBoxSettingsNameLostFocus(object sender, RoutedEventArgs e) {
      var uidata = (SettingsLayersDialogUidata)DataContext;
      uidata.SelectedSettingsLayer.Value.IsRenameModeActive.Value = false;
    }

    /// <summary>
    /// Escape cancels the rename and Enter commits it, and both end rename mode on the selected
    /// layer. Setting Handled stops the key from routing any further. Escape depends on the saved
    /// name from OnTextBoxSettingsNameIsVisibleChanged.
    /// </summary>
    private void OnTextBoxSettingsNamePreviewKeyDown(object sender, KeyEventArgs e) {
      var textBox = (TextBox)sender;
      if (e.Key == Key.Escape) {
        var uidata = (SettingsLayersDialogUidata)DataContext;
        // With no data context, Escape returns before Handled is set, so the key keeps routing as
        // usual.
        if (uidata == null) return;
        textBox.Text = backUpSettingsLayerName;
        uidata.SelectedSettingsLayer.Value.IsRenameModeActive.Value = false;
        e.Handled = true;
      }
      if (e.Key == Key.Return) {
        var uidata = (SettingsLayersDialogUidata)DataContext;
        if (uidata != null) uidata.SelectedSettingsLayer.Value.IsRenameModeActive.Value = false;
        e.Handled = true;
      }
    }

    private void OnListBoxItemMouseDoubleClick(object sender, MouseButtonEventArgs e) {
      var uidata = (SettingsLayersDialogUidata)DataContext;
      // The edit command is run with a null parameter, whichever row was clicked.
      if (uidata != null) uidata.CommandEdit.Execute(null);
    }

    private void OnAddLeyerButtonPreviewMouseDown(object sender, MouseButtonEventArgs e) {
    }

    /// <summary>
    /// Focuses the new selection's container and clears IsSelected on every other row, so only one
    /// row stays selected. ContainerFromItem returns null for rows that have no generated
    /// container; those rows are skipped. If the selection is empty or its container is not
    /// generated, nothing changes.
    /// </summary>
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
      ListBoxItem selectedItem = null;
      if (listBoxSettingsLayers.SelectedItem != null)
        selectedItem = listBoxSettingsLayers.ItemContainerGenerator.ContainerFromItem(listBoxSettingsLayers.SelectedItem) as ListBoxItem;
      if (selectedItem != null) {
        selectedItem.Focus();
        foreach (object currentItem in listBoxSettingsLayers.Items) {
          // Rows are matched by reference against the selected container's Content.
          if (currentItem != selectedItem.Content) {
            var currentItemContainer = listBoxSettingsLayers.ItemContainerGenerator.ContainerFromItem(currentItem) as ListBoxItem;
            if (currentItemContainer != null) currentItemContainer.IsSelected = false;
          }
        }
      }
    }

    #endregion

    /// <summary>
    /// Its static constructor replaces the template for ActionBarAutomation. The template creates
    /// the action bar for the given lifetime, then looks into the WindowsFormsHost, its Panel
    /// child, and that panel's first control as ActionBarWinForms.
    /// </summary>
    public class ActionBarViewFlat : Control
    {
      static ActionBarViewFlat() {
        AvalonTemplates.OverrideTemplate<ActionBarAutomation, ActionBarViewFlat>(
          TemplateProperty, delegate(Lifetime lifetime, ActionBarAutomation uidata, ActionBarViewFlat view) {
            if (lifetime == null) {
              throw new ArgumentNullException("lifetime");
            }
            // Each WithNotNull step skips the rest when a cast gives null, so a differently shaped
            // host is returned unstyled. When every step succeeds, the bar gets a FlatColorTable
            // and ControlText as its foreground.
            return uidata.ActionBarManager.CreateActionBarForAvalonControl_AutomaticScoping(lifetime, uidata.ActionGroupId)
              .With(element => (element as WindowsFormsHost).WithNotNull(
              h => (h.Child as Panel).WithNotNull(
              host => (host.Controls[0] as ActionBarWinForms).WithNotNull(
              bar => bar.SetCustomColorTable(new FlatColorTable())).WithNotNull(x => x.ForeColor = SystemColors.ControlText))));
          });
      }
    }

    /// <summary>
    /// Setting UseSystemColors makes the base ProfessionalColorTable draw from system colors. Each
    /// Middle and End override returns its Begin color, so gradients draw as solid fills.
    /// </summary>
    public class FlatColorTable : ProfessionalColorTable
    {
      public FlatColorTable() {
        UseSystemColors = true;
      }
      public override Color ButtonCheckedGradientMiddle {
        get {
          return ButtonCheckedGradientBegin;
        }
      }
      public override Color ButtonCheckedGradientEnd {
        get {
          return ButtonCheckedGradientBegin;
        }
      }
      public override Color ButtonSelectedGradientMiddle {
        get {
          return ButtonSelectedGradientBegin;
        }
      }
      public override Color ButtonSelectedGradientEnd {
        get {
          return ButtonSelectedGradientBegin;
        }
      }
      public override Color ButtonPressedGradientMiddle {
        get {
          return ButtonPressedGradientBegin;
        }
      }
      public override Color ButtonPressedGradientEnd {
        get {
          return ButtonPressedGradientBegin;
        }
      }
      public override Color ImageMarginGradientMiddle {
        get {
          return ImageMarginGradientBegin;
        }
      }
      public override Color ImageMarginGradientEnd {
        get {
          return ImageMarginGradientBegin;
        }
      }
      public override Color ImageMarginRevealedGradientMiddle {
        get {
          return ImageMarginRevealedGradientBegin;
        }
      }
      public override Color ImageMarginRevealedGradientEnd {
        get {
          return ImageMarginRevealedGradientBegin;
        }
      }
      /// <summary>
      /// Strip and panel backgrounds are pinned to SystemColors.Control. Their End and Middle
      /// values chain back to these Begin values, so MenuStripGradientEnd resolves to Control as
      /// well.
      /// </summary>
      public override Color MenuStripGradientBegin {
        get {
          return SystemColors.Control;
        }
      }
      public override Color MenuStripGradientEnd {
        get {
          return MenuStripGradientBegin;
        }
      }
      public override Color MenuItemPressedGradientMiddle {
        get {
          return MenuItemPressedGradientBegin;
        }
      }
      public override Color ToolStripGradientBegin {
        get {
          return SystemColors.Control;
        }
      }
      public override Color ToolStripGradientMiddle {
        get {
          return ToolStripGradientBegin;
        }
      }
      public override Color OverflowButtonGradientMiddle {
        get {
          return OverflowButtonGradientBegin;
        }
      }
      public override Color OverflowButtonGradientEnd {
        get {
          return OverflowButtonGradientBegin;
        }
      }
      public override Color ToolStripPanelGradientBegin {
        get {
          return SystemColors.Control;
        }
      }
      public override Color ToolStripPanelGradientEnd {
        get {
          return ToolStripPanelGradientBegin;
        }
      }
      public override Color ToolStripContentPanelGradientBegin {
        get {
          return SystemColors.Control;
        }
      }
      public override Color ToolStripContentPanelGradientEnd {
        get {
          return ToolStripContentPanelGradientBegin;
        }
      }
      public override Color ToolStripGradientEnd {
        get {
          return ToolStripGradientBegin;
        }
      }
      public override Color StatusStripGradientBegin {
        get {
          return SystemColors.Control;
        }
      }
      public override Color StatusStripGradientEnd {
        get {
          return StatusStripGradientBegin;
        }
      }
      public override Color RaftingContainerGradientEnd {
        get {
          return RaftingContainerGradientBegin;
        }
      }
      public override Color MenuItemPressedGradientEnd {
        get {
          return MenuItemPressedGradientBegin;
        }
      }
      public override Color MenuItemSelectedGradientEnd {
        get {
          return MenuItemSelectedGradientBegin;
        }
      }
    }
  }

  /// <summary>
  /// Wraps the root list of ItemModel in a lifetime-bound property, so the list can be replaced as
  /// a whole.
  /// </summary>
  public class SettingsSnapshotTreeModel
  {
    public readonly IProperty<IList<ItemModel>> RootItems;

    public SettingsSnapshotTreeModel([NotNull] Lifetime lifetime) {
      if (lifetime == null) {
        throw new ArgumentNullException("lifetime");
      }

      // Starts as null; GetSelectedItems treats null the same as an empty list.
      RootItems = new Property<IList<ItemModel>>(lifetime, "RootItems", null);
    }

    /// <summary>
    /// Returns selected items and their explicit indices
    /// </summary>
    [NotNull]
    public IEnumerable<JetTuple<SettingsKey, IDictionary<SettingsKey, object>>> GetSelectedItems() {
      IList<ItemModel> rootItems = RootItems.Value;
      if (rootItems == null || rootItems.IsEmpty())
        return Enumerable.Empty<JetTuple<SettingsKey, IDictionary<SettingsKey, object>>>(); // none selected

      var keyindices = new Dictionary<SettingsKey, object>();
      // A new path dictionary is made for each call. The result is lazy, so the tree is walked
      // only as the caller enumerates it.
      return GetSelectedItems_Recurse(rootItems, keyindices);
    }

    /// <summary>
    /// keyindices works as a shared path record. Each item writes its index value before its
    /// subtree is visited and resets it to null afterwards. A selected item yields a copy of the
    /// record and its children are not visited. Reset keys stay in the record with null values.
    /// Example: root A is unselected and has selected children B and C. The walk yields {A:a, B:b},
    /// then {A:a, B:null, C:c}.
    /// </summary>
    [NotNull]
    private IEnumerable<JetTuple<SettingsKey, IDictionary<SettingsKey, object>>> GetSelectedItems_Recurse([NotNull] IEnumerable<ItemModel> items,
      [NotNull] Dictionary<SettingsKey, object> keyindices) {
      foreach (ItemModel item in items) {
        keyindices[item.Key.SettingsKey] = item.Key.TryGetIndexValue();
        if (item.IsSelected.Value) {
          // The copy is required because keyindices changes again after this yield.
          yield return JetTuple.Of(item.Key.SettingsKey, (IDictionary<SettingsKey, object>)new Dictionary<SettingsKey, object>(keyindices));
        } else {
          foreach (var child in GetSelectedItems_Recurse(item.Children, keyindices)) {
            yield return child;
          }
        }
        keyindices[item.Key.SettingsKey] = null;
      }
    }

    /// <summary>
    /// A fixed flag. When true, each new ItemModel logs changes to IsSelected.
    /// </summary>
    internal static readonly bool OptionTrace = false;

    [SuppressMessage("ReSharper", "UnusedMember.Local")]
    public class ItemModel
    {
      public readonly SettingsStoreChangeArgs.SettingsKeyInstance Key;

      public string DisplayName {
        get {
          return Key.SettingsKey.LocalName;
        }
      }

      public string Description {
        get {
          return Key.SettingsKey.Description;
        }
      }

      /// <summary>
      /// Starts from the isAllSelectedInitially argument. GetSelectedItems reads it to decide
      /// whether to stop at this item.
      /// </summary>
      public readonly IProperty<bool> IsSelected;

      /// <summary>
      /// Filled by the Fetch methods after the item is built. Indexed keys never appear here.
      /// </summary>
      public readonly IList<ItemModel> Children = new List<ItemModel>();

      /// <exception cref="ArgumentNullException"><paramref name="key"/> is null. </exception>
      public ItemModel([NotNull] Lifetime lifetime, [NotNull] SettingsStoreChangeArgs.SettingsKeyInstance key, bool isAllSelectedInitially) {
        if (lifetime == null) {
          throw new ArgumentNullException("lifetime");
        }

        if (key == null) {
          throw new ArgumentNullException("key");
        }

        Key = key;
        IsSelected = new Property<bool>(lifetime, "IsSelected", isAllSelectedInitially);
        if (OptionTrace) IsSelected.LogChanges(lifetime, this);
      }

      [NotNull]
      public static List<ItemModel> FetchItemsFromSnapshot([NotNull] Lifetime lifetime, [NotNull] SettingsStoreChangeArgs snapshot,
        bool isAllSelectedInitially) {
        if (lifetime == null) {
          throw new ArgumentNullException("lifetime");
        }

        if (snapshot == null) {
          throw new ArgumentNullException("snapshot");
        }

        // Builds the whole tree at once. Root keys that give null, the indexed ones, are dropped.
        return new List<ItemModel>(snapshot.RootKeys.SelectNotNull((key) => FetchItemsFromSnapshot_Item(lifetime, key, isAllSelectedInitially)));
      }

      [CanBeNull]
      private static ItemModel FetchItemsFromSnapshot_Item(Lifetime lifetime,
        [NotNull] SettingsStoreChangeArgs.SettingsKeyInstance key, bool isAllSelectedInitially) {
        if (key == null) {
          throw new ArgumentNullException("key");
        }

        // Returning null for an indexed key drops its entire subtree, because its children are
        // never visited.
        if (key.SettingsKey.IsIndexed) {
          return null;
        }

        var item = new ItemModel(lifetime, key, isAllSelectedInitially);
        item.Children.AddRange(key.Children.SelectNotNull(
          (k) => FetchItemsFromSnapshot_Item(lifetime, k, isAllSelectedInitially)));
        return item;
      }

      [NotNull]
      public static List<ItemModel> FetchItemsFromSchema([NotNull] Lifetime lifetime, [NotNull] SettingsSchema schema,
        bool isAllSelectedInitially, [NotNull] ILogger logger) {
        if (lifetime == null) {
          throw new ArgumentNullException("lifetime");
        }

        if (schema == null) {
          throw new ArgumentNullException("schema");
        }

        if (logger == null) {
          throw new ArgumentNullException("logger");
        }

        return new List<ItemModel>(schema.RootKeys.SelectNotNull(
          (key) => FetchItemsFromSchema_Item(lifetime, key, isAllSelectedInitially, logger)));
      }

      [CanBeNull]
      private static ItemModel FetchItemsFromSchema_Item(Lifetime lifetime, [NotNull] SettingsKey key, bool isAllSelectedInitially,
        [NotNull] ILogger logger) {
        if (key == null) {
          throw new ArgumentNullException("key");
        }

        if (key.IsIndexed) {
          return null;
        }

        // A schema key has no snapshot instance, so one is built from the key with null as its
        // second argument.
        var item = new ItemModel(lifetime, new SettingsStoreChangeArgs.SettingsKeyInstance(key, null, logger), isAllSelectedInitially);
        item.Children.AddRange(key.Children.SelectNotNull(
          (k) => FetchItemsFromSchema_Item(lifetime, k, isAllSelectedInitially, logger)));
        return item;
      }

      public override string ToString() {
        // Shows the key, passed through QuoteIfNeeded, inside SnapshotTreeItemModel(...).
        return string.Format("SnapshotTreeItemModel({0})", Key.QuoteIfNeeded());
      }
    }
  }
}
