/*
 * Wraps an ICollection and makes it viewable. Each viewer is handed every current item and each
 * later-added item, under the intersection of its view lifetime and a per-value lifetime.
 * Per-value definitions are nested under the collection's lifetime; one is created when a value is
 * first viewed and terminated by Remove, which ends that value for every viewer at once. myViewers
 * holds each viewer with its view lifetime until that lifetime ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.DataFlow;
using JetBrains.Util;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.DataFlow
{
  public class ViewableCollection<TValue> : IViewable<TValue>, ICollection<TValue>
  {
    private readonly Lifetime myLifetime;
    /// <summary>
    /// Keyed by the viewer delegate, so viewing again with the same delegate while the first view
    /// lives makes Dictionary.Add throw.
    /// </summary>
    private readonly Dictionary<Action<Lifetime, TValue>, Lifetime> myViewers =
      new Dictionary<Action<Lifetime, TValue>, Lifetime>();

    [NotNull]
    private readonly ICollection<TValue> myCollection;

    /// <summary>
    /// Keyed by value, so equal items share one definition: removing one of two equal items ends
    /// the value's lifetime for both.
    /// </summary>
    private readonly Dictionary<TValue, LifetimeDefinition> myValueLifetimes = new Dictionary<TValue, LifetimeDefinition>
                                                                              ();

    public ViewableCollection(Lifetime lifetime) : this(lifetime, new List<TValue>())
    {
    }

    public ViewableCollection(Lifetime lifetime, ICollection<TValue> collection)
    {
      myLifetime = lifetime;
      myCollection = collection;
    }


    public void View(Lifetime lifetime, Action<Lifetime, TValue> viewer)
    {
      var viewLifetime = Lifetimes.CreateIntersection(lifetime, myLifetime);
      myViewers.Add(viewer, viewLifetime);

      viewLifetime.AddAction(() => myViewers.Remove(viewer));

      // Existing items are replayed right away, so a late viewer gets the same callbacks it would
      // have received had it been present when they were added.
      myCollection.ForEach(value => View(viewLifetime, value, viewer));
    }

    private void View(Lifetime viewLifetime, TValue value, Action<Lifetime, TValue> observer)
    {
      var valueLifetime = GetValueLifetime(value);
      observer(Lifetimes.CreateIntersection(viewLifetime, valueLifetime), value);
    }

    private void Unview(TValue value)
    {
      LifetimeDefinition valueLifetime;
      if (myValueLifetimes.TryGetValue(value, out valueLifetime))
      {
        valueLifetime.Terminate();
        myValueLifetimes.Remove(value);
      }
    }

    private Lifetime GetValueLifetime(TValue value)
    {
      LifetimeDefinition valueLifetime;
      if (!myValueLifetimes.TryGetValue(value, out valueLifetime))
      {
        // Created lazily: an item added while there are no viewers gets its definition on first
        // view, nested under the collection's lifetime.
        valueLifetime = myLifetime.Define();
        myValueLifetimes.Add(value, valueLifetime);
      }

      return valueLifetime.Lifetime;
    }

    public IEnumerator<TValue> GetEnumerator()
    {
      return myCollection.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public void Add(TValue item)
    {
      myCollection.Add(item);
      // Iterates a copy, so viewers added or removed by the callbacks do not disturb the loop.
      foreach (var viewer in myViewers.ToList())
        View(viewer.Value, item, viewer.Key);
    }

    public void Add(Lifetime lifetime, TValue item)
    {
      // Adds the item now and removes it when the given lifetime ends.
      lifetime.AddBracket(() => Add(item), () => Remove(item));
    }

    public void AddRange(Lifetime lifetime, IEnumerable<TValue> items)
    {
      lifetime.AddBracket(() =>
      {
        foreach (var item in items)
          Add(item);
      }, () =>
      {
        // The closing half enumerates items again and removes whatever that second enumeration
        // yields.
        foreach (var item in items)
          Remove(item);
      });
    }

    public void Clear()
    {
      // Copied first because each Remove changes myCollection.
      foreach (var item in myCollection.ToList())
        Remove(item);
    }

    public bool Contains(TValue item)
    {
      return myCollection.Contains(item);
    }

    public void CopyTo(TValue[] array, int arrayIndex)
    {
      myCollection.CopyTo(array, arrayIndex);
    }

    public bool Remove(TValue item)
    {
      // Ends the value's lifetime for all viewers before the item leaves the collection, even if
      // the item is not present.
      Unview(item);
      return myCollection.Remove(item);
    }

    public int Count
    {
      get { return myCollection.Count; }
    }

    public bool IsReadOnly
    {
      get { return myCollection.IsReadOnly; }
    }
  }
}
