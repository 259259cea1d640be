/*
 * A list box item that carries a checked state and flips it on Space or on ToggleCommand. When the
 * item is selected, a toggle gives the same new state to the other selected items that have a
 * generated container, and then notifies the owning CheckedList once. IsChecked gets its binding
 * from the ancestor CheckedList's CheckedStateBinding. It arrives in IsCheckedBinding, and
 * OnPropertyChanged either installs it on IsChecked or clears it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using JetBrains.Util;
using Key = System.Windows.Input.Key;

namespace JetBrains.UI.Avalon.Controls.CheckedList
{
  public class CheckedListItem : ListBoxItem
  {
    private readonly CheckedList myCheckedList;

    private static readonly DependencyPropertyKey ColumnsKey;

    public static readonly DependencyProperty ColumnsProperty;

    public static readonly RoutedCommand ToggleCommand;
    public static readonly DependencyProperty IsCheckedProperty;
    public static readonly DependencyProperty IsCheckedBindingProperty;

    static CheckedListItem()
    {
      // Columns is read-only to outside code, so only this class can set it, through ColumnsKey;
      // the constructor does this with the owning list's columns.
      ColumnsKey = DependencyProperty.RegisterReadOnly("Columns", typeof(GridViewColumnCollection), typeof(CheckedListItem), new PropertyMetadata());
      ColumnsProperty = ColumnsKey.DependencyProperty;
      ToggleCommand = new RoutedCommand("ToggleCommand", typeof(CheckedListItem));
      IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool), typeof(CheckedListItem), new PropertyMetadata(false, (d, e) => { }));
      IsCheckedBindingProperty = DependencyProperty.Register("IsCheckedBinding", typeof(Binding), typeof(CheckedListItem), new PropertyMetadata(null, (d, e) => { }));

      // Makes the theme look up the style keyed by this type instead of the ListBoxItem style.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(CheckedListItem), new FrameworkPropertyMetadata(typeof(CheckedListItem)));
    }

    public CheckedListItem(CheckedList list)
    {
      myCheckedList = list;
      // A FindAncestor relative source resolves only once the item sits under a CheckedList in the
      // visual tree, so IsChecked has no binding until then.
      SetBinding(IsCheckedBindingProperty, new Binding
      {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(CheckedList), 1),
        Path = new PropertyPath("CheckedStateBinding")
      });
      Columns = myCheckedList.Columns;
      CommandBindings.Add(new CommandBinding(ToggleCommand, OnToggleState));
    }

    private void Toggle()
    {
      // The new state comes from this item alone, so a mixed selection ends up uniform: if this
      // item is unchecked and the others are checked, all become checked.
      var isChecked = !IsChecked;

      if (IsSelected)
      {
        // ContainerFromItem yields null for items with no generated container, and the Where skips
        // those; this item is skipped too because it is set afterwards.
        var containers = myCheckedList.SelectedItems.Cast<object>()
          .Select(selectedItem => myCheckedList.ItemContainerGenerator.ContainerFromItem(selectedItem) as CheckedListItem)
          .Where(container => container != null && container != this);
        containers.ForEach(a => a.IsChecked = isChecked);
      }

      // Set last so the list is notified once, after all containers hold the new state.
      IsChecked = isChecked;
      myCheckedList.OnCheckedChanged();
    }

    private void OnToggleState(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
    {
      // Marking the command handled keeps it from routing on to ancestors.
      executedRoutedEventArgs.Handled = true;
      Toggle();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
      // The binding object from the ancestor is applied to IsChecked here; a null value removes
      // any earlier binding.
      if (e.Property == IsCheckedBindingProperty)
      {
        if (e.NewValue == null)
          BindingOperations.ClearBinding(this, IsCheckedProperty);
        else
          SetBinding(IsCheckedProperty, (Binding)e.NewValue);
      }

      base.OnPropertyChanged(e);
    }

    public GridViewColumnCollection Columns
    {
      get { return (GridViewColumnCollection)GetValue(ColumnsProperty); }
      private set { SetValue(ColumnsKey, value); }
    }

    public Binding IsCheckedBinding
    {
      get { return (Binding)GetValue(IsCheckedBindingProperty); }
      set { SetValue(IsCheckedBindingProperty, value); }
    }

    public bool IsChecked
    {
      get { return (bool)GetValue(IsCheckedProperty); }
      set { SetValue(IsCheckedProperty, value); }
    }

    /// <summary>
    /// Only Space is acted on here, and it is marked handled so the list does not treat it further.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
      if (e.Key == Key.Space)
      {
        e.Handled = true;
        Toggle();
      }
    }
  }
}
