/*
 * A content control whose default style is keyed on its own type and which never takes keyboard
 * focus itself.
 */
using System.Windows;
using System.Windows.Controls;

namespace JetBrains.UI.Avalon.TreeListView
{
  public class TreeListViewItemAdorner : ContentControl
  {
    static TreeListViewItemAdorner()
    {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(TreeListViewItemAdorner),
          new FrameworkPropertyMetadata(typeof(TreeListViewItemAdorner)));
      FocusableProperty.OverrideMetadata(typeof(TreeListViewItemAdorner), new FrameworkPropertyMetadata(false));
    }
  }
}
