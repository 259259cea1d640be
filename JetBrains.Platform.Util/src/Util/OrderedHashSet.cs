using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// A set that enumerates its items in the order they were first added.
  /// </summary>
  public class OrderedHashSet<T> : ICollection<T>
  {
    /// <summary>
    /// Each item maps to its list node, so Remove does not scan the list.
    /// </summary>
    private readonly Dictionary<T, LinkedListNode<T>> myNodes;
    private readonly LinkedList<T> myItems = new LinkedList<T>();

    public OrderedHashSet() : this((IEqualityComparer<T>) null)
    {
    }

    public OrderedHashSet([CanBeNull] IEqualityComparer<T> comparer)
    {
      // A null comparer means the default one. The linked list only keeps order and never compares
      // items.
      myNodes = new Dictionary<T, LinkedListNode<T>>(comparer ?? EqualityComparer<T>.Default);
    }

    /// <summary>
    /// Duplicates in items are kept once, at their first position.
    /// </summary>
    public OrderedHashSet([NotNull] IEnumerable<T> items) : this()
    {
      foreach (var item in items)
        Add(item);
    }

    public int Count
    {
      get { return myNodes.Count; }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    /// <summary>
    /// False when the item was already there; it then keeps its place.
    /// </summary>
    public bool Add(T item)
    {
      // A duplicate is ignored and keeps its place.
      if (myNodes.ContainsKey(item)) return false;
      myNodes.Add(item, myItems.AddLast(item));
      return true;
    }

    void ICollection<T>.Add(T item)
    {
      Add(item);
    }

    public bool Remove(T item)
    {
      LinkedListNode<T> node;
      if (!myNodes.TryGetValue(item, out node)) return false;
      // Both structures change together. Count comes from the dictionary.
      myNodes.Remove(item);
      myItems.Remove(node);
      return true;
    }

    public bool Contains(T item)
    {
      return myNodes.ContainsKey(item);
    }

    public void Clear()
    {
      myNodes.Clear();
      myItems.Clear();
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      // Items are copied in insertion order.
      myItems.CopyTo(array, arrayIndex);
    }

    public IEnumerator<T> GetEnumerator()
    {
      // Changing the set during enumeration makes the LinkedList enumerator throw.
      return myItems.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
