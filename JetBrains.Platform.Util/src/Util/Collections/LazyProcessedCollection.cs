/*
 * Keeps items in a plain list and runs the processor over it only when the list is enumerated or
 * copied, replacing the list with whatever the processor returns. Add clears the processed flag,
 * while Count, Contains, Remove and Clear use the list as it stands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util.Collections
{
  public class LazyProcessedCollection<T> : ICollection<T>
  {
    public LazyProcessedCollection ([NotNull] Func<List<T>, List<T>> processor)
    {
      if (processor == null)
        throw new ArgumentNullException("processor");
      myProcessor = processor;
      myList = new List<T>();
    }

    public IEnumerator<T> GetEnumerator()
    {
      EnsureProcessed();
      return myList.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    private void EnsureProcessed()
    {
      if (myProcessed)
        return;
      // The processor receives earlier output plus new items: a sorting processor given 3, 1
      // yields 1, 3, and after adding 2 it sees 1, 3, 2.
      myList = myProcessor(myList);
      myProcessed = true;
    }

    public void Add(T item)
    {
      myProcessed = false;
      myList.Add(item);
    }

    public void Clear()
    {
      myList.Clear();
    }

    public bool Contains(T item)
    {
      return myList.Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      EnsureProcessed();
      myList.CopyTo(array, arrayIndex);
    }

    public bool Remove(T item)
    {
      return myList.Remove(item);
    }

    public int Count { get { return myList.Count; } }
    public bool IsReadOnly { get { return false; } }
    
    private readonly Func<List<T>, List<T>> myProcessor;
    private List<T> myList;
    private bool myProcessed;
  }
}
