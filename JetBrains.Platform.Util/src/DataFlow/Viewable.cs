/*
 * Extension helpers that turn an IViewable's stream of (item lifetime, item) callbacks into live
 * data. Each helper calls View once with the caller's lifetime. Most return a collection that the
 * callback fills as items arrive and that loses each item when its lifetime ends. Others run enter
 * and leave callbacks or fill a one-to-many map in the same way. SelectMany returns a
 * DelegatingViewable that, when viewed, views the providers and then the items of each provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Util;
namespace JetBrains.DataFlow
{
// ReSharper disable once CheckNamespace
public static class Viewable
{
  /// <summary>
  /// Adapts a delegate to IViewable, forwarding each View call with its lifetime and viewer
  /// unchanged.
  /// </summary>
  private class DelegatingViewable<TItem> : IViewable<TItem>
  {
    [NotNull] private readonly Action<Lifetime /* viewable lifetime */, Action<Lifetime, TItem>> myFView;

    public DelegatingViewable([NotNull] Action<Lifetime /* viewable lifetime */, Action<Lifetime, TItem>> FView)
    {
      if (FView == null) throw new ArgumentNullException("FView");
      myFView = FView;
    }

    void IViewable<TItem>.View(Lifetime lifetime, Action<Lifetime, TItem> viewer)
    {
      myFView(lifetime, viewer);
    }
  }


  public static ICollection<TResult> ToLiveEnumerable<TValue, TResult>([NotNull] this IViewable<TValue> viewable,
                                                                       Lifetime lifetime, Func<TValue, TResult> projection)
  {
    var values = new List<TResult>();

    viewable.View(lifetime, (valueLifetime, value) =>
      {
        // The lifetime-taking Add ties the projected value to the item's lifetime; the projection
        // runs once, when the item arrives.
        values.Add(valueLifetime, projection(value));
      });
    return values;
  }

  /// <summary>
  /// The live items themselves: each stays in the collection until its lifetime ends.
  /// </summary>
  public static ICollection<TValue> ToLiveEnumerable<TValue>([NotNull] this IViewable<TValue> viewable, Lifetime lifetime)
  {
    return viewable.ToLiveEnumerable(lifetime, value => value);
  }

  /// <summary>
  /// The live items, as <see cref="ToLiveEnumerable{TValue}"/>; <paramref name="invalidate"/> runs
  /// each time an item comes or goes, so what was computed over the collection can be dropped.
  /// </summary>
  public static ICollection<TValue> ToLiveEnumerableAndInvalidate<TValue>([NotNull] this IViewable<TValue> viewable, Lifetime lifetime,
                                                                          [NotNull] Action invalidate)
  {
    if (invalidate == null) throw new ArgumentNullException("invalidate");
    var values = new List<TValue>();

    // The opening half of the bracket adds the value and invalidates. The closing half, tied to
    // the item's lifetime, removes the first equal value from the list and invalidates again.
    viewable.View(lifetime, (valueLifetime, value) => valueLifetime.AddBracket(
      () =>
        {
          values.Add(value);
          invalidate();
        },
      () =>
        {
          values.Remove(value);
          invalidate();
        }));
    return values;
  }

  /// <summary>
  /// The live items in the order of the comparison, an item after those it compares equal to; each stays until its
  /// lifetime ends.
  /// </summary>
  public static IEnumerable<TValue> ToLiveOrderedEnumerable<TValue>([NotNull] this IViewable<TValue> viewable, Lifetime lifetime, [NotNull] Comparison<TValue> comparison)
  {
    var values = new List<TValue>();
    viewable.View(lifetime, (valueLifetime, value) =>
      {
        // Inserts after the last item that compares less than or equal, keeping arrival order
        // among equals. For example, [1, 3, 3, 5] plus a new 3 finds index 2 and inserts at 3.
        // When no item qualifies, the index is -1 and the value goes first.
        values.Insert(values.FindLastIndex(other => comparison(other, value) <= 0) + 1, value);
        // Removal goes by equality and takes the first equal element in the list.
        valueLifetime.AddAction(() => values.Remove(value));
      });
    return values;
  }

  /// <summary>
  /// The live items in the order of the <typeparamref name="TAttribute"/> attributes on their classes (as components
  /// are ordered by the priority of their export attribute); items whose class has none come last.
  /// </summary>
  public static IEnumerable<TValue> ToLiveOrderedEnumerable<TValue, TAttribute>([NotNull] this IViewable<TValue> viewable, Lifetime lifetime, [NotNull] Comparison<TAttribute> comparison)
    where TAttribute : Attribute
  {
    // Looks up, for every comparison, the first TAttribute on the value's runtime class, inherited
    // ones included, or null when there is none.
    Func<TValue, TAttribute> attribute = value => value.GetType().GetCustomAttributes(typeof(TAttribute), true).OfType<TAttribute>().FirstOrDefault();
    return viewable.ToLiveOrderedEnumerable(lifetime, (first, second) =>
      {
        TAttribute firstAttribute = attribute(first), secondAttribute = attribute(second);
        // With a missing attribute, the result is 1 when only the first value lacks one, -1 when
        // only the second does, and 0 when both do. So items without the attribute sort after the
        // rest and keep arrival order among themselves.
        if (firstAttribute == null || secondAttribute == null)
          return (firstAttribute == null ? 1 : 0) - (secondAttribute == null ? 1 : 0);
        return comparison(firstAttribute, secondAttribute);
      });
  }


  public static IDictionary<TKey, TValue> ToLiveDictionary<TKey, TValue>([NotNull] this IViewable<TValue> viewable,
                                                                         Lifetime lifetime,
                                                                         [NotNull] Func<TValue, TKey> keySelector)
  {
    var dictionary = new Dictionary<TKey, TValue>();

    // The key is computed once, when the item arrives; the lifetime-taking Add pairs the entry
    // with the item's lifetime.
    viewable.View(lifetime, (valueLifetime, value) =>
                  dictionary.Add(valueLifetime, keySelector(value), value));

    return dictionary;
  }

  public static JetHashSet<TResult> ToLiveHashSet<TValue, TResult>([NotNull] this IViewable<TValue> viewable,
                                                                   Lifetime lifetime,
                                                                   [NotNull] Func<TValue, IEnumerable<TResult>> keySelector)
  {
    var set = new JetHashSet<TResult>();
    viewable.View(lifetime, (valueLifetime, key) =>
                            {
                              // Keys are checked one by one, so when a key is already present, the
                              // keys before it from the same value have already been added with
                              // its lifetime.
                              foreach (var resultKey in keySelector(key))
                              {
                                // A key shared by two live values is an error: the value that
                                // added it first keeps it.
                                if (set.Contains(resultKey))
                                  throw new InvalidOperationException(string.Format("Value {0} is already contained in hashset.", resultKey)); 
                                
                                set.Add(valueLifetime, resultKey);
                              }
                            });
    return set;
  }

  public static JetHashSet<TResult> ToLiveHashSet<TValue, TResult>([NotNull] this IViewable<TValue> viewable,
                                                                   Lifetime lifetime, [NotNull] Func<TValue, TResult> selector)
  {
    var set = new JetHashSet<TResult>();
    viewable.View(lifetime, (valueLifetime, value) =>
                            {
                              var key = selector(value);
                              if (set.Contains(key))
                                throw new InvalidOperationException(string.Format("Value {0} is already contained in hashset.", value));

                              set.Add(valueLifetime, key);
                            });
    return set;
  }

  public static void MapMany<TKey, TValue, TCollection>(this IViewable<TValue> viewable,
                                                        Lifetime lifetime,
                                                        Func<TValue, IEnumerable<TKey>> keySelector,
                                                        IOneToManyMap<TKey, TValue, TCollection> dictionary
    ) where TCollection : ICollection<TValue>
  {
    viewable.View(lifetime, (valueLifetime, value) =>
      {
        // Keys are materialized once, so removal undoes exactly the additions made here, even if
        // the selector would later return other keys.
        var keys = keySelector(value).ToList();
        foreach (var key in keys)
          dictionary.Add(key, value);
        valueLifetime.AddAction(() =>
          {
            foreach (var key in keys)
              dictionary.Remove(key, value);
          });
      });
  }

  public static void View<TValue>(this IViewable<TValue> viewable, Lifetime lifetime, Action<TValue> entered,
                                  Action<TValue> leaving)
  {
    viewable.View(lifetime, (valueLifetime, value) =>
      {
        entered(value);
        // leaving runs when the item's lifetime ends, after entered ran on arrival.
        valueLifetime.AddAction(() => leaving(value));
      });
  }


  [NotNull]
  public static IViewable<TItem> SelectMany<TItemsProvider, TItem>(
    [NotNull] this IViewable<TItemsProvider> thіs,
    [NotNull] Lifetime lifetime,
    [NotNull] Func<TItemsProvider, IViewable<TItem>> FGetItemsFromProvider)
  {
    if (thіs == null) throw new ArgumentNullException("thіs");
    if (lifetime == null) throw new ArgumentNullException("lifetime");
    if (FGetItemsFromProvider == null) throw new ArgumentNullException("FGetItemsFromProvider");

    // Nothing is viewed until the returned viewable is viewed. Each such view watches providers
    // for as long as both the given lifetime and the viewer's lifetime last, and views each
    // provider's items under that provider's lifetime.
    return new DelegatingViewable<TItem>((lifeViewer, FViewer) =>
      thіs.View(Lifetimes.CreateIntersection(lifetime, lifeViewer), (lifeProvider, provider) =>
        FGetItemsFromProvider(provider).View(lifeProvider, FViewer)));
  }
}
}
