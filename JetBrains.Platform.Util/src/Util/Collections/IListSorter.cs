using System.Collections.Generic;

namespace JetBrains.Util.Collections
{
  /// <summary>
  /// Sorts the items of a list into a new array.
  /// </summary>
  public interface IListSorter<T>
  {
    T[] Sort(List<T> list);
  }
}
