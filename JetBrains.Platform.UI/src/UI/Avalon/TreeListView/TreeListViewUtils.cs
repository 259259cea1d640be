/*
 * Helpers for tree code. CookieHelper turns nested begin and end calls into a single outer
 * bracket. Utils builds separated name paths along a parent chain, walks up the logical or visual
 * tree to an ancestor of a given type, and adapts a binary search to report an insertion point for
 * a missing item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Avalon.TreeListView
{
  public class CookieHelper
  {
    readonly Action myBegin;
    readonly Action myEnd;
    /// <summary>
    /// Counts nested Open calls. Begin runs only on the first Open, and end runs only when a Close
    /// brings the count back to zero. For example, Open, Open, Close, Close runs begin once after
    /// the first Open and end once after the second Close.
    /// </summary>
    int myTransactionCount;
    IDisposable myInnerDisposable;

    public CookieHelper(Func<IDisposable> innerDisposable)
    {
      // The factory's disposable is stored so that the outermost Close disposes the one created by
      // the outermost Open.
      myBegin = () => myInnerDisposable = innerDisposable();
      myEnd = () => myInnerDisposable.Dispose();
    }
    public CookieHelper(Action begin, Action end)
    {
      myBegin = begin;
      myEnd = end;
    }
    public bool IsTaken
    {
      get { return myTransactionCount > 0; }
    }
    public void Close()
    {
      myTransactionCount--;
      if (myTransactionCount == 0)
        myEnd();
    }
    public void Open()
    {
      myTransactionCount++;
      if (myTransactionCount == 1)
        myBegin();
    }
    /// <summary>
    /// Each read returns a new bracket that opens immediately and closes when disposed, for use in
    /// a using block.
    /// </summary>
    public IDisposable Cookie
    {
      get
      {
        return Disposable.CreateBracket(Open, Close);
      }
    }
  }

  public static class Utils
  {
    public static string PathName<T>(this T testNode, string separator, Func<T, string> getName,
                                          Func<T, T> getParent) where T : class
    {
      return GeneralUtil.SelfAndParentReversedPath(testNode, getParent)
        .Select(getName)
        .Reverse()
        .AggregateString(separator);
    }

    /// <summary>
    /// Same as the overload above, using "." as the separator.
    /// </summary>
    public static string PathName<T>(this T testNode, Func<T, string> getName,
                                          Func<T, T> getParent) where T : class
    {
      return testNode.PathName(".", getName, getParent);
    }

    public static T FindVisualParentOfType<T>(object child) where T : DependencyObject
    {
      DependencyObject parent = (DependencyObject) child;
      // Content elements have no visual parent, so their logical Parent is followed; every other
      // element uses its visual parent. The starting object is returned if it is already a T, and
      // null if no ancestor matches.
      while (parent != null && !(parent is T))
      {
        var parentFrameworkContentElement = parent as FrameworkContentElement;
        parent = parentFrameworkContentElement != null
                   ? parentFrameworkContentElement.Parent
                   : VisualTreeHelper.GetParent(parent);
      }
      return (T) parent;
    }
    [Obsolete("Use BinarySearch from BinarySearchUtil.")]
    public static int BinarySearch<T, S>(this List<T> list, S target, Func<T, S> value, out bool isMissing) where S : IComparable
    {
      // An empty list reports missing with -1, not with insertion point 0.
      if (list.Count == 0)
      {
        isMissing = true;
        return -1;
      }
      var index=BinarySearchUtil.BinarySearch(list, item=>value(item).CompareTo(target));
      isMissing = index < 0 || index >= list.Count;
      // A negative index is the complement of the insertion point, so ~index recovers it. For
      // example, -3 gives 2, meaning the target belongs before element 2.
      return isMissing ? ~index : index;
    }
  }
}
