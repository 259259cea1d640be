/*
 * Builds a live filtered view of an event-raising collection. Each source add or remove is checked
 * against the filter. When a change signal is supplied, every item stays subscribed to it, so it
 * moves into or out of the view when its own state changes. A private cookie marks the view's own
 * edits, and a before-change handler cancels any edit without it, so only the source drives the
 * view.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.Application.ExceptionReport
{
  public static class CollectionEventsEx
  {
    [NotNull, Obsolete("Use CollectionBridge")]
    public static ICollectionEvents<TValue> WhereEvents<TValue>([NotNull] this ICollectionEvents<TValue> sourceCollection, [NotNull] Lifetime lifetime, [NotNull] Predicate<TValue> filter)
    {
      // Without a change signal, whether an item is in the view is decided once, when it is added
      // to the source.
      return sourceCollection.WhereEvents(lifetime, filter, null);
    }

    [NotNull]
    public static ICollectionEvents<TValue> WhereEvents<TValue>([NotNull] this ICollectionEvents<TValue> sourceCollection, [NotNull] Lifetime lifetime, [NotNull] Predicate<TValue> filter,
      [CanBeNull] Func<TValue, ISimpleSignal> getChangeSignal)
    {
      if (sourceCollection == null)
      {
        throw new ArgumentNullException("sourceCollection");
      }

      if (lifetime == null)
      {
        throw new ArgumentNullException("lifetime");
      }

      if (filter == null)
      {
        throw new ArgumentNullException("filter");
      }


      var result = new CollectionEvents<TValue>(lifetime, "Filtered {0}".FormatEx(sourceCollection.Id));
      // A fresh object compared by reference, so no outside caller can pass a matching cookie.
      var cookie = new object();

      // Keyed by the item itself, holding that item's one live change-signal subscription.
      var signals = new Dictionary<TValue, IDisposable>();

      Action<AddRemoveEventArgs<TValue>> matchChanged =
        args =>
        {
          TValue value = args.Value;

          // Declared before assignment so each handler can refer to the other.
          Action excludedHandler = null;
          Action includedHandler = null;

          // Runs while the item is in the view. If it no longer passes, it is removed and its
          // subscription is swapped for one that watches for it to pass again.
          includedHandler = () =>
            {
              if (!filter(value))
              {
                result.Remove(value, cookie);

                // The old subscription is disposed before the new one is advised, so only one
                // handler per item reacts. With filter x > 0, an item going from 5 to -1 leaves
                // the view, and going back to 3 re-enters it.
                signals[value].Dispose();
                signals[value] = getChangeSignal(value).Advise(excludedHandler);
              }
            };

          excludedHandler = () =>
            {
              if (filter(value))
              {
                result.Add(value, cookie);

                signals[value].Dispose();
                signals[value] = getChangeSignal(value).Advise(includedHandler);
              }
            };
          
          if (args.IsAdding)
          {
            if (filter(value))
            {
              // Subscriptions exist only when a change signal is given, so the handlers that index
              // signals never run without an entry.
              if (getChangeSignal != null)
                signals[value] = getChangeSignal(value).Advise(includedHandler);
              
              result.Add(value, cookie);
            }
            else if (getChangeSignal != null)
              signals[value] = getChangeSignal(value).Advise(excludedHandler);
          }
          else if (args.IsRemoving)
          {
            // Removal passes the cookie, so the batchingWarning handler lets it through;
            // the item's change-signal subscription is disposed and dropped from signals.
            if (result.Contains(value)) result.Remove(value, cookie);
            IDisposable subscription;
            if (signals.TryGetValue(value, out subscription))
            {
              subscription.Dispose();
              signals.Remove(value);
            }
          }
        };

      sourceCollection.AddRemove.Advise(matchChanged);

      // Cancels every add or remove on the view that does not carry the private cookie.
      Action<BeforeAddRemoveEventArgs<TValue>> batchingWarning = args =>
        {
          if (!Equals(args.Cookie, cookie))
          {
            args.Cancel = true;
          }
        };

      result.BeforeAddRemove.Advise(batchingWarning);
      return result;
    }
  }
}
