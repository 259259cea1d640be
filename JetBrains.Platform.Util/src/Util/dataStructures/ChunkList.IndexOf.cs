using System.Collections.Generic;

namespace JetBrains.Util.DataStructures
{
  public partial class ChunkList<T>
  {
    /// <summary>
    /// Index of the first item equal to <paramref name="item"/>, or -1.
    /// </summary>
    public int IndexOf(T item)
    {
      var equalityComparer = EqualityComparer<T>.Default;
      for (var i = 0; i < myCount; i++)
        if (equalityComparer.Equals(this[i], item)) return i;
      return -1;
    }
  }
}
