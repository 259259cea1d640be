/*
 * Presents a collection of one element type as a collection of another through caller-supplied
 * mapping functions. Adds, lookups and removals convert the projected item to the source type,
 * while reads convert source items back. The enumerator wraps the source enumerator and computes
 * each Current from that enumerator's whole state. Given a lifetime, the collection disposes its
 * source collection, if that source is disposable, when the lifetime ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.DataFlow;

namespace JetBrains.Util
{
  public class ProjectedEnumerator<TSrc, TDst> : IEnumerator<TDst>
  {
    /// <summary>
    /// The map receives the whole source enumerator rather than only its current element.
    /// </summary>
    public ProjectedEnumerator(IEnumerator<TSrc> originalEnumerator, Func<IEnumerator<TSrc>, TDst> mapFromState)
    {
      OriginalEnumerator = originalEnumerator;
      MapFromState = mapFromState;
    }

    internal IEnumerator<TSrc> OriginalEnumerator { get; private set; }
    internal Func<IEnumerator<TSrc>, TDst> MapFromState { get; private set; }

    public void Dispose()
    {
      OriginalEnumerator.Dispose();
    }

    public bool MoveNext()
    {
      return OriginalEnumerator.MoveNext();
    }

    public void Reset()
    {
      OriginalEnumerator.Reset();
    }

    public TDst Current
    {
      // The map runs again on every read of Current; nothing is cached.
      get { return MapFromState(OriginalEnumerator); }
    }

    object IEnumerator.Current
    {
      get { return Current; }
    }
  }

  public class ProjectedCollection<TDst, TSrc> : ICollection<TDst>, IDisposable
  {
    private readonly ICollection<TSrc> myOriginalCollection;
    private readonly Func<TDst, TSrc> myMapTo;
    private readonly Func<TSrc, TDst> myMapFrom;
    private readonly Func<IEnumerator<TSrc>, TDst> myEnumeratorStateMap;
    public ICollection<TSrc> OriginalCollection
    {
      get { return myOriginalCollection; }
    }

    public ProjectedCollection(ICollection<TSrc> originalCollection, Func<TDst, TSrc> mapTo, Func<TSrc, TDst> mapFrom,
                               Func<IEnumerator<TSrc>, TDst> enumeratorStateStateMap = null, Lifetime lifetime = null)
    {
      myOriginalCollection = originalCollection;
      myMapTo = mapTo;
      myMapFrom = mapFrom;
      // By default, the source enumerator's current element is passed through mapFrom.
      myEnumeratorStateMap = enumeratorStateStateMap ?? (x => myMapFrom(x.Current));

      // Registers this collection with the lifetime, so Dispose, and with it disposal of a
      // disposable source, happens when the lifetime ends.
      if (lifetime != null)
        lifetime.AddDispose(this);
    }

    public virtual IEnumerator<TDst> GetEnumerator()
    {
      return new ProjectedEnumerator<TSrc, TDst>(myOriginalCollection.GetEnumerator(), myEnumeratorStateMap);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public virtual void Add(TDst item)
    {
      myOriginalCollection.Add(myMapTo(item));
    }

    public virtual void Clear()
    {
      myOriginalCollection.Clear();
    }

    public virtual bool Contains(TDst item)
    {
      // Finds a match only if mapTo produces a source item equal to the stored one; Remove depends
      // on the same thing.
      return myOriginalCollection.Contains(myMapTo(item));
    }

    public virtual void CopyTo(TDst[] array, int arrayIndex)
    {
      // Copies the source into a temporary array first, then maps each element into the target
      // from arrayIndex on. For 3 items and arrayIndex 2, slots 2 to 4 are filled.
      var originalCopy = new TSrc[myOriginalCollection.Count];
      myOriginalCollection.CopyTo(originalCopy, 0);
      for (var i = arrayIndex; i < arrayIndex + originalCopy.Length; i++)
        array[i] = myMapFrom(originalCopy[i - arrayIndex]);
    }

    public virtual bool Remove(TDst item)
    {
      return myOriginalCollection.Remove(myMapTo(item));
    }

    public virtual int Count
    {
      get { return myOriginalCollection.Count; }
    }

    public virtual bool IsReadOnly
    {
      get { return myOriginalCollection.IsReadOnly; }
    }

    public virtual void Dispose()
    {
      var disposable = myOriginalCollection as IDisposable;
      if (disposable != null)
        disposable.Dispose();
    }
  }
}
