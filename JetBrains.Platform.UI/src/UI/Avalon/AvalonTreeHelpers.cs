/*
 * Walks WPF logical and visual trees breadth-first as lazy sequences that yield every descendant
 * level by level, but never the root. It also holds a delegate that takes an exception and a tree
 * node.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Avalon
{
  public static class AvalonTreeHelpers
  {
    /// <summary>
    /// Gets logical descendants.
    /// </summary>
    /// <param name="root">The root.</param>
    /// <returns></returns>
    [NotNull]
    public static IEnumerable<DependencyObject> GetLogicalDescendantsBreadthFirst([NotNull] DependencyObject root)
    {
      // This is an iterator method, so the null check runs only when enumeration starts, not when
      // the method is called.
      if (root == null) throw new ArgumentNullException("root");
      var queue = new Queue<DependencyObject>();

      queue.Enqueue(root);

      while (queue.Any())
      {
        // LogicalTreeHelper can return non-element children such as text strings. OfType drops
        // those, so they are neither yielded nor walked.
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(queue.Dequeue()).OfType<DependencyObject>())
        {
          queue.Enqueue(child);

          // Children are yielded as soon as they are queued. For example, if root has children A
          // and B and A has child C, the order is A, B, C.
          yield return child;
        }
      }
    }

    /// <summary>
    /// Gets the visual descendants.
    /// </summary>
    /// <param name="root">The root.</param>
    /// <returns></returns>
    [NotNull]
    public static IEnumerable<DependencyObject> GetVisualDescendantsBreadthFirst([NotNull] this DependencyObject root)
    {
      // As with the logical walk, this check is deferred until the sequence is first enumerated.
      if (root == null) throw new ArgumentNullException("root");
      
      var queue = new Queue<DependencyObject>();
      queue.Enqueue(root);

      while (queue.Any())
      {
        DependencyObject curparent = queue.Dequeue();

        int childcount = VisualTreeHelper.GetChildrenCount(curparent);

        for (int index = 0; index < childcount; ++index)
        {
          DependencyObject child = VisualTreeHelper.GetChild(curparent, index);
          // Null visual children are skipped, so they are neither yielded nor walked.
          if (child != null)
          {
            queue.Enqueue(child);

            yield return child;
          }
        }
      }
    }

    /// <summary>
    /// Either argument being null makes the delegate return without effect.
    /// </summary>
    public static readonly Action<Exception, DependencyObject> AddAvalonTreeData = (ex, o) =>
    {
      if (ex == null) return;
      if (o == null) return;

      Func<IEnumerable<Type>, string[]> FGetTypeNames = ts => ts.Reverse().Select(type => type.AssemblyQualifiedName).ToArray();
    };
  }
}
