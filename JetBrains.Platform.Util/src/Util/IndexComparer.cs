using System.Collections.Generic;

namespace JetBrains.Util
{
  /// <summary>An <see cref="IComparer{T}"/> that compares items according to their index in a list.</summary>
  public class IndexComparer<T> : IComparer<T>
  {
    private readonly IList<T> myList;

    public IndexComparer(IList<T> list) { myList = list; }
    public IndexComparer(params T[] array) : this(new List<T>(array)) {}

    /// <summary>
    /// Items missing from the list get index -1 and sort first. Each comparison is a linear search.
    /// </summary>
    public int Compare(T x, T y) { return myList.IndexOf(x) - myList.IndexOf(y); }
  }
}
