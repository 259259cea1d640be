using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store;
using JetBrains.DataFlow;

namespace JetBrains.UI.Extensions
{
  /// <summary>
  /// Hides what looks alike to grid resize logic.
  /// </summary>
  public class ListViewColumn : DependencyObject
  {
    // Using a DependencyProperty as the backing store for IsStretched.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty IsStretchedProperty =
     DependencyProperty.RegisterAttached(
      "IsStretched",
      typeof(bool),
      typeof(ListViewColumn),
      new UIPropertyMetadata(true, null, OnCoerceStretch));

    public static bool GetIsStretched(DependencyObject obj)
    {
      return (bool)obj.GetValue(IsStretchedProperty);
    }

    public static void SetIsStretched(DependencyObject obj, bool value)
    {
      obj.SetValue(IsStretchedProperty, value);
    }

    /// <summary>
    /// Called when Stretch is coerced.
    /// Attaches handlers to view and sets new column width
    /// </summary>
    public static object OnCoerceStretch(DependencyObject source, object value)
    {
      // Coercion is used as the hook for attaching handlers. Each coercion adds the handlers
      // again, so repeated coercion on the same ListView subscribes more than once.
      var listView = source as ListView;
      if (listView == null)
        throw new ArgumentException("This property may only be used on ListViews");

      listView.Loaded += OnListViewLoaded;
      listView.SizeChanged += OnListViewSizeChanged;

      return value;
    }

    private static void OnListViewSizeChanged(object sender, SizeChangedEventArgs e)
    {
      var listView = (ListView)sender;

      // Size changes that happen before the control is loaded are ignored; the Loaded handler sets
      // the first widths.
      if (listView.IsLoaded)
      {
        SetColumnWidths(listView);
      }
    }

    private static void OnListViewLoaded(object sender, RoutedEventArgs e)
    {
      var listView = (ListView)sender;

      // Change the width of the columns appropriately.
      SetColumnWidths(listView);
    }

    /// <summary>
    /// Splits the leftover width evenly among columns with no fixed width; fixed columns keep their
    /// actual width.
    /// </summary>
    private static void SetColumnWidths(ListView listView)
    {
      double used = 0;

      // cache columns so stretchy ones don't flicker when we resize them
      var columns = listView.Tag as List<GridViewColumn>;
      var view = listView.View as GridView;

      if (view != null)
      {
        if (columns == null)
        {
          columns = new List<GridViewColumn>();
          foreach (GridViewColumn column in view.Columns)
          {
            // Written as a negated comparison so that NaN (Auto width) counts as stretchy, because
            // any comparison with NaN is false.
            if (!(column.Width >= 0))
              columns.Add(column);
            else
              used += column.ActualWidth;
          }
        }
        else
          used += view.Columns.Where(column => !columns.Contains(column)).Sum(column => column.ActualWidth);

        foreach (GridViewColumn column in columns)
        {
          // 28 is subtracted as reserved space before splitting. Example: width 500, fixed columns
          // 172, two stretchy columns gives (500 - 172 - 28) / 2 = 150 each. Math.Max keeps the
          // result from going negative.
          var width = Math.Max(0, listView.ActualWidth - used - 28) / columns.Count;
          if (width >= 0)
            column.Width = width;
        }

        listView.Tag = columns;
      }
    }
  }

  [SettingsKey(typeof(Settings.LayoutSettings), "Window persistence data.")]
  public class PersistenceBehaviorSettings
  {
    /// <summary>
    /// An indexed entry keyed by string; each key maps to a stored bounds string.
    /// </summary>
    [SettingsIndexedEntry("Window bounds")]
    public IIndexedEntry<string, string> WindowBounds;
  }
}
