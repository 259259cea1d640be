using System.Collections.Generic;

namespace JetBrains.Application
{
  /// <summary>
  /// Puts a collection of items into the order they are to be used in.
  /// </summary>
  public interface ISorter<T>
  {
    ICollection<T> Sort(ICollection<T> unsorted);
  }
}
