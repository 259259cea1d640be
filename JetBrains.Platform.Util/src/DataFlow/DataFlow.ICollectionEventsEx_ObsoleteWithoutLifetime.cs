/*
 * Extension methods for collection events that take no lifetime. BeginAdd queues an add on a
 * dispatcher. BridgeInto_Guarded_Slow keeps a target collection equal to a source each time the
 * source fires AddRemove. PushForEachItem calls a handler for each added item and keeps the
 * IDisposable it returns, keyed by item. It disposes that value when the same item is removed.
 * Each method hands back, or passes on, whatever the underlying Advise returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  public static class ICollectionEventsEx_ObsoleteWithoutLifetime
  {
    [Obsolete("Use overload with lifetime.")]
    public static void BeginAdd<TValue>([NotNull] this ICollectionEvents<TValue> coll,
      [NotNull] JetDispatcher dispatcher, TValue item)
    {
      if (coll == null) throw new ArgumentNullException("coll");
      if (dispatcher == null) throw new ArgumentNullException("dispatcher");

      // The cast to ICollection<TValue> runs inside the queued lambda. If coll does not implement
      // it, the failure appears later on the dispatcher, not here. The item value is captured at
      // call time.
      dispatcher.BeginInvoke(string.Format("AddItem({0})", coll.Id), () => ((ICollection<TValue>)coll).Add(item));
    }

    [NotNull]
    [Obsolete("Use overload with lifetime.")]
    // ReSharper disable once UnusedMember.Global
    public static IDisposable BridgeInto_Guarded_Slow<TValue>([NotNull] this ICollectionEvents<TValue> source,
      [NotNull] ICollectionEvents<TValue> target, [NotNull] ReentrancyGuard reega, [CanBeNull] object token)
    {
      if (source == null) throw new ArgumentNullException("source");
      if (target == null) throw new ArgumentNullException("target");
      if (reega == null) throw new ArgumentNullException("reega");

      // On every AddRemove event the whole target is resynced, not just the changed item. For
      // example, with source {a,b} and target {b,c}, c is removed and then a is added. ToList
      // snapshots each Except result before target is changed. Except uses default equality, so
      // duplicate values count once.
      return source.AddRemove.Advise(() => reega.ExecuteOrQueue("CollectionBridge.Guarded", () =>
      {
        (target.Except(source)).ToList().ForEach(item => target.Remove(item, token));
        (source.Except(target)).ToList().ForEach(item => target.Add(item, token));
      }));
    }

    [Obsolete("Use overload with lifetime.")]
    [NotNull]
    public static IDisposable PushForEachItem<TValue>([NotNull] this ICollectionEvents<TValue> coll,
      [NotNull] Func<TValue, IDisposable> handler)
    {
      // ReSharper disable once InvokeAsExtensionMethod
      return PushForEachItem(coll, args => handler(args.Value));
    }

    [NotNull]
    [Obsolete("Use overload with lifetime.")]
    static IDisposable PushForEachItem<TValue>([NotNull] this ICollectionEvents<TValue> coll,
      [NotNull] Func<AddRemoveEventArgs<TValue>, IDisposable> handler)
    {
      if (coll == null) throw new ArgumentNullException("coll");
      if (handler == null) throw new ArgumentNullException("handler");

      // The dictionary maps each live item to the disposable its handler returned. Keys use
      // TValue's default equality, so two equal items cannot both be present. The capacity is only
      // a preallocation.
      var myPushedActions = new Dictionary<TValue, IDisposable>(coll.Count);

      Action<AddRemoveEventArgs<TValue>> addremove = args =>
      {
        IDisposable action;
        switch (args.Action)
        {
          case AddRemove.Add:
          {
            // A second Add of an equal item throws before the handler runs, so the existing slot
            // is left untouched.
            if (myPushedActions.ContainsKey(args.Value))
              throw new InvalidOperationException(string.Format("There is already an undo slot for the {0} item.", args.Value));
            
            action = handler.Invoke(args);

            // A null result throws before anything is stored, so the dictionary stays unchanged.
            if (action == null)
              throw new NullReferenceException("The undo action returned by the handler must not be Null.");
            
            myPushedActions.Add(args.Value, action);
            break;
          }
          case AddRemove.Remove:
          {
            if (!myPushedActions.TryGetValue(args.Value, out action))
              throw new InvalidOperationException(string.Format("There is no undo slot for the {0} item.", args.Value));

            // The entry is removed before Dispose, so the slot is cleared even if Dispose throws.
            myPushedActions.Remove(args.Value);

            action.Dispose();
            break;
          }

          default:
            throw new ArgumentOutOfRangeException();
        }
      };

      return coll.AddRemove.Advise(addremove);
    }
  }
}
