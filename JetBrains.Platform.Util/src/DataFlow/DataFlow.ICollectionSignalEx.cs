/*
 * Extension methods that subscribe a handler to collection-change signals for a given lifetime,
 * passing on only some events. Advise_Add lets through only Add events, and Advise_Remove lets
 * through only Remove events. Advise_NoAcknowledgement drops every event whose IsAcknowledging
 * flag is set. Overloads cover plain, indexed and before-change args, with handlers that take the
 * args or take nothing. Each method checks its arguments at once, wraps the handler in a filtering
 * lambda and passes it to the signal's lifetime-bound Advise. Nothing is returned, so the lifetime
 * alone bounds the subscription.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  public static class ICollectionSignalEx
  {
    public static void Advise_Add<TValue>([NotNull] this ISignal<AddRemoveEventArgs<TValue>> thіs,
      [NotNull] Lifetime lifetime, [NotNull] Action<AddRemoveEventArgs<TValue>> FHandler)
    {
      // Arguments are checked when subscribing, not when the first event fires.
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (FHandler == null) throw new ArgumentNullException("FHandler");

      thіs.Advise(lifetime, args =>
      {
        // Any action other than Add, including Remove, is silently skipped.
        if (args.Action == AddRemove.Add)
          FHandler(args);
      });
    }

    /// <summary>
    /// Same filter as above, for signals whose args also carry an index. The handler receives the
    /// indexed args unchanged.
    /// </summary>
    public static void Advise_Add<TValue>([NotNull] this ISignal<AddRemoveIndexEventArgs<TValue>> thіs,
      [NotNull] Lifetime lifetime, [NotNull] Action<AddRemoveIndexEventArgs<TValue>> FHandler)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (FHandler == null) throw new ArgumentNullException("FHandler");

      thіs.Advise(lifetime, args =>
      {
        if (args.Action == AddRemove.Add)
          FHandler(args);
      });
    }

    /// <summary>
    /// Passes through only Remove events. Add events never reach the handler.
    /// </summary>
    public static void Advise_Remove<TValue>([NotNull] this ISignal<AddRemoveEventArgs<TValue>> thіs,
      [NotNull] Lifetime lifetime, [NotNull] Action<AddRemoveEventArgs<TValue>> FHandler)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (FHandler == null) throw new ArgumentNullException("FHandler");

      thіs.Advise(lifetime, args =>
      {
        // The test is an exact match on Remove. Any other action value is dropped.
        if (args.Action == AddRemove.Remove)
          FHandler(args);
      });
    }

    public static void Advise_Remove<TValue>([NotNull] this ISignal<AddRemoveIndexEventArgs<TValue>> thіs,
      [NotNull] Lifetime lifetime, [NotNull] Action<AddRemoveIndexEventArgs<TValue>> FHandler)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (FHandler == null) throw new ArgumentNullException("FHandler");

      thіs.Advise(lifetime, args =>
      {
        if (args.Action == AddRemove.Remove)
          FHandler(args);
      });
    }

    /// <summary>
    /// Filters on acknowledgement rather than on action, so both Add and Remove events reach the
    /// handler unless they are acknowledging.
    /// </summary>
    public static void Advise_NoAcknowledgement<TValue>(
      [NotNull] this ISignal<BeforeAddRemoveEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime,
      [NotNull] Action<BeforeAddRemoveEventArgs<TValue>> FHandler)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (FHandler == null) throw new ArgumentNullException("FHandler");

      thіs.Advise(lifetime, args =>
      {
        // An event with IsAcknowledging true is dropped, whatever its action.
        if (!args.IsAcknowledging)
          FHandler(args);
      });
    }

    /// <summary>
    /// Variant for callers that need only a notification. The args are read for the filter and then
    /// discarded.
    /// </summary>
    public static void Advise_NoAcknowledgement<TValue>(
      [NotNull] this ISignal<BeforeAddRemoveEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime,
      [NotNull] Action FHandler)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (FHandler == null) throw new ArgumentNullException("FHandler");

      thіs.Advise(lifetime, args =>
      {
        if (!args.IsAcknowledging)
          FHandler();
      });
    }

    public static void Advise_NoAcknowledgement<TValue>(
      [NotNull] this ISignal<AddRemoveEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime,
      [NotNull] Action<AddRemoveEventArgs<TValue>> FHandler)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (FHandler == null) throw new ArgumentNullException("FHandler");

      thіs.Advise(lifetime, args =>
      {
        if (!args.IsAcknowledging)
          FHandler(args);
      });
    }

    /// <summary>
    /// The signal carries indexed args, but the handler takes the plain AddRemoveEventArgs form, so
    /// the index is not visible to it.
    /// </summary>
    public static void Advise_NoAcknowledgement<TValue>(
      [NotNull] this ISignal<AddRemoveIndexEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime,
      [NotNull] Action<AddRemoveEventArgs<TValue>> FHandler)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (FHandler == null) throw new ArgumentNullException("FHandler");

      thіs.Advise(lifetime, args =>
      {
        if (!args.IsAcknowledging)
          FHandler(args);
      });
    }

    /// <summary>
    /// Argument-free handler on a plain add/remove signal. It fires once per non-acknowledging
    /// event.
    /// </summary>
    public static void Advise_NoAcknowledgement<TValue>(
      [NotNull] this ISignal<AddRemoveEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime,
      [NotNull] Action FHandler)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (FHandler == null) throw new ArgumentNullException("FHandler");

      thіs.Advise(lifetime, args =>
      {
        if (!args.IsAcknowledging)
          FHandler();
      });
    }

    /// <summary>
    /// Argument-free handler on an indexed signal, with the same acknowledgement filter.
    /// </summary>
    public static void Advise_NoAcknowledgement<TValue>(
      [NotNull] this ISignal<AddRemoveIndexEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime,
      [NotNull] Action FHandler)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (FHandler == null) throw new ArgumentNullException("FHandler");

      thіs.Advise(lifetime, args =>
      {
        if (!args.IsAcknowledging)
          FHandler();
      });
    }
  }
}
