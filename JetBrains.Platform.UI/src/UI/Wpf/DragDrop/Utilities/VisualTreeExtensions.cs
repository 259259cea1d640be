/*
 * Walks the WPF visual tree with VisualTreeHelper. It can move upward through parents to find an
 * ancestor, or downward through children to find descendants of a given type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace JetBrains.UI.Wpf.DragDrop.Utilities
{
  public static class VisualTreeExtensions
  {
    public static T GetVisualAncestor<T>(this DependencyObject d)
      where T : class
    {
      // The search starts at the parent, so d itself is never returned. The first ancestor
      // castable to T, subclasses included, is returned; otherwise the result is null.
      for (d = VisualTreeHelper.GetParent(d);
        d != null;
        d = VisualTreeHelper.GetParent(d))
      {
        var ancestor = d as T;

        if (ancestor != null)
          return ancestor;
      }

      return default(T);
    }

    public static DependencyObject GetVisualAncestor(this DependencyObject d, System.Type type)
    {
      for (d = VisualTreeHelper.GetParent(d);
        d != null;
        d = VisualTreeHelper.GetParent(d))
      {
        // Unlike the generic overload, this one needs an exact runtime type match, so subclasses
        // are passed over.
        if (d.GetType() == type)
          return d;
      }

      return null;
    }

    public static T GetVisualDescendent<T>(this DependencyObject d)
      where T : DependencyObject
    {
      return d.GetVisualDescendents<T>().FirstOrDefault();
    }

    /// <summary>
    /// Lazy depth-first pre-order: each child is yielded before its own descendants and before
    /// later siblings, so GetVisualDescendent returns the first match in that order.
    /// </summary>
    public static IEnumerable<T> GetVisualDescendents<T>(this DependencyObject d)
      where T : DependencyObject
    {
      int childCount = VisualTreeHelper.GetChildrenCount(d);

      for (int i = 0; i < childCount; i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(d, i);
        var childAsT = child as T;

        if (childAsT != null)
          yield return childAsT;

        foreach (T match in child.GetVisualDescendents<T>())
          yield return match;
      }
    }
  }
}
