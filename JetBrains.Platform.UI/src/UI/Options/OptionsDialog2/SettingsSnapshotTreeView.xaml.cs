/*
 * Code-behind for the WPF tree of settings snapshot items. It forwards a ListenKeyboardOn element
 * to the search box and lets Space toggle the checks of all selected rows together.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.UI.Wpf;
using JetBrains.Util.Special;

namespace JetBrains.UI.Options.OptionsDialog2
{
  [ViewAttribute(ViewKind.Wpf)] 
  public partial class SettingsSnapshotTreeView : IView<SettingsSnapshotTreeUidata>
  {
    /// <summary>
    /// The change callback copies each new value into searchTextBox.ListenKeyboardOn.
    /// </summary>
    public readonly static DependencyProperty ListenKeyboardOnProperty =
      DependencyProperty.Register("ListenKeyboardOn", typeof (FrameworkElement), typeof (SettingsSnapshotTreeView),
        new UIPropertyMetadata(null, (s, a) => ((SettingsSnapshotTreeView) s).searchTextBox.ListenKeyboardOn = (FrameworkElement) a.NewValue));
    
    public FrameworkElement ListenKeyboardOn
    {
      get { return (FrameworkElement) GetValue(ListenKeyboardOnProperty); }
      set { SetValue(ListenKeyboardOnProperty, value); }
    }

    public SettingsSnapshotTreeView()
    {
      InitializeComponent();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Space) return;

      TreeListView treeListView = (TreeListView) sender;
      var selectedItems = treeListView.SelectedItems.Cast<SettingsSnapshotTreeUidata.ItemUidata>();

      // If any selected item is not fully checked, all become checked; only when every one is
      // already true are they all cleared. For example, true and null both become true.
      bool newValue = false;
      foreach (SettingsSnapshotTreeUidata.ItemUidata itemModel in selectedItems)
        if (itemModel.IsCheckedTriState.Value != true) newValue = true;

      foreach (SettingsSnapshotTreeUidata.ItemUidata itemUidata in selectedItems)
        itemUidata.IsCheckedTriState.Value = newValue;

      // Marked as handled, so the Space key is not processed further by the tree.
      e.Handled = true;
    }
  }
}
