/*
 * Extension methods that subscribe to collection-change signals without a lifetime and return the
 * IDisposable produced by ISignalEx_ObsoleteWithoutLifetime.Advise. The caller owns that value.
 * Each method checks its arguments, wraps the handler in a lambda and passes the wrapper on. The
 * lambda forwards only Add events, only Remove events, or only events whose IsAcknowledging flag
 * is false. Advise is called as a static method with an explicit type argument, so that exact
 * overload is bound rather than whichever extension would otherwise be chosen.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  public static class ICollectionSignalEx_ObsoleteWithoutLifetime
  {
    /// <summary>
    /// Here the Add filter exists only for indexed args. The handler sees the index along with the
    /// value.
    /// </summary>
    [NotNull]
    [Obsolete("Use overload with lifetime.")]
    public static IDisposable Advise_Add<TValue>(
      [NotNull] this ISignal<AddRemoveIndexEventArgs<TValue>> thіs, [NotNull] Action<AddRemoveIndexEventArgs<TValue>> handler)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (handler == null) throw new ArgumentNullException("handler");

      // The wrapper checks args.Action on every event and drops anything other than Add.
      Action<AddRemoveIndexEventArgs<TValue>> fHandler = args =>
      {
        if (args.Action == AddRemove.Add)
          handler(args);
      };

      // ReSharper disable once InvokeAsExtensionMethod
      return ISignalEx_ObsoleteWithoutLifetime.Advise<AddRemoveIndexEventArgs<TValue>>(thіs, fHandler);
    }

    /// <summary>
    /// Remove-only filter for plain add/remove signals. The result of the underlying Advise is
    /// returned as is.
    /// </summary>
    [NotNull]
    [Obsolete("Use overload with lifetime.")]
    public static IDisposable Advise_Remove<TValue>(
      [NotNull] this ISignal<AddRemoveEventArgs<TValue>> signal, [NotNull] Action<AddRemoveEventArgs<TValue>> handler)
    {
      if (signal == null) throw new ArgumentNullException("signal");
      if (handler == null) throw new ArgumentNullException("handler");

      // Only an exact Remove action reaches the handler.
      Action<AddRemoveEventArgs<TValue>> handler1 = args =>
      {
        if (args.Action == AddRemove.Remove)
          handler(args);
      };

      // ReSharper disable once InvokeAsExtensionMethod
      return ISignalEx_ObsoleteWithoutLifetime.Advise<AddRemoveEventArgs<TValue>>(signal, handler1);
    }

    /// <summary>
    /// Remove-only filter for indexed signals. The handler gets the indexed args unchanged.
    /// </summary>
    [NotNull]
    [Obsolete("Use overload with lifetime.")]
    public static IDisposable Advise_Remove<TValue>(
      [NotNull] this ISignal<AddRemoveIndexEventArgs<TValue>> signal, [NotNull] Action<AddRemoveIndexEventArgs<TValue>> handler)
    {
      if (signal == null) throw new ArgumentNullException("signal");
      if (handler == null) throw new ArgumentNullException("handler");

      Action<AddRemoveIndexEventArgs<TValue>> handler1 = args =>
      {
        if (args.Action == AddRemove.Remove)
          handler(args);
      };

      // ReSharper disable once InvokeAsExtensionMethod
      return ISignalEx_ObsoleteWithoutLifetime.Advise<AddRemoveIndexEventArgs<TValue>>(signal, handler1);
    }

    /// <summary>
    /// Acknowledgement filter for before-change signals. Both actions pass unless IsAcknowledging
    /// is set.
    /// </summary>
    [Obsolete("Use overload with lifetime.")]
    [NotNull]
    // ReSharper disable once UnusedMember.Global
    public static IDisposable Advise_NoAcknowledgement<TValue>(
      [NotNull] this ISignal<BeforeAddRemoveEventArgs<TValue>> signal, [NotNull] Action<BeforeAddRemoveEventArgs<TValue>> handler)
    {
      if (signal == null) throw new ArgumentNullException("signal");
      if (handler == null) throw new ArgumentNullException("handler");

      // The wrapper drops acknowledging events and forwards the rest with their args.
      Action<BeforeAddRemoveEventArgs<TValue>> handler1 = args =>
      {
        if (!args.IsAcknowledging)
          handler(args);
      };

      // ReSharper disable once InvokeAsExtensionMethod
      return ISignalEx_ObsoleteWithoutLifetime.Advise<BeforeAddRemoveEventArgs<TValue>>(signal, handler1);
    }

    /// <summary>
    /// As the overload above, but the handler takes no arguments. The args are used only for the
    /// test.
    /// </summary>
    [NotNull]
    [Obsolete("Use overload with lifetime.")]
    // ReSharper disable once UnusedMember.Global
    public static IDisposable Advise_NoAcknowledgement<TValue>(
      [NotNull] this ISignal<BeforeAddRemoveEventArgs<TValue>> signal, [NotNull] Action handler)
    {
      if (signal == null) throw new ArgumentNullException("signal");
      if (handler == null) throw new ArgumentNullException("handler");

      Action<BeforeAddRemoveEventArgs<TValue>> handler1 = args =>
      {
        if (!args.IsAcknowledging)
          handler();
      };

      // ReSharper disable once InvokeAsExtensionMethod
      return ISignalEx_ObsoleteWithoutLifetime.Advise<BeforeAddRemoveEventArgs<TValue>>(signal, handler1);
    }

    /// <summary>
    /// Acknowledgement filter for plain add/remove signals, forwarding the args.
    /// </summary>
    [Obsolete("Use overload with lifetime.")]
    [NotNull]
    // ReSharper disable once UnusedMember.Global
    public static IDisposable Advise_NoAcknowledgement<TValue>(
      [NotNull] this ISignal<AddRemoveEventArgs<TValue>> signal, [NotNull] Action<AddRemoveEventArgs<TValue>> handler)
    {
      if (signal == null) throw new ArgumentNullException("signal");
      if (handler == null) throw new ArgumentNullException("handler");

      Action<AddRemoveEventArgs<TValue>> handler1 = args =>
      {
        if (!args.IsAcknowledging)
          handler(args);
      };

      // ReSharper disable once InvokeAsExtensionMethod
      return ISignalEx_ObsoleteWithoutLifetime.Advise<AddRemoveEventArgs<TValue>>(signal, handler1);
    }

    /// <summary>
    /// Argument-free variant for plain add/remove signals. It fires once per non-acknowledging
    /// event.
    /// </summary>
    [NotNull]
    [Obsolete("Use overload with lifetime.")]
    // ReSharper disable once UnusedMember.Global
    public static IDisposable Advise_NoAcknowledgement<TValue>(
      [NotNull] this ISignal<AddRemoveEventArgs<TValue>> signal, [NotNull] Action handler)
    {
      if (signal == null) throw new ArgumentNullException("signal");
      if (handler == null) throw new ArgumentNullException("handler");

      Action<AddRemoveEventArgs<TValue>> handler1 = args =>
      {
        if (!args.IsAcknowledging)
          handler();
      };

      // ReSharper disable once InvokeAsExtensionMethod
      return ISignalEx_ObsoleteWithoutLifetime.Advise<AddRemoveEventArgs<TValue>>(signal, handler1);
    }

    /// <summary>
    /// Argument-free variant for indexed signals, with the same IsAcknowledging test.
    /// </summary>
    [Obsolete("Use overload with lifetime.")]
    [NotNull]
    // ReSharper disable once UnusedMember.Global
    public static IDisposable Advise_NoAcknowledgement<TValue>(
      [NotNull] this ISignal<AddRemoveIndexEventArgs<TValue>> signal, [NotNull] Action handler)
    {
      if (signal == null) throw new ArgumentNullException("signal");
      if (handler == null) throw new ArgumentNullException("handler");

      Action<AddRemoveIndexEventArgs<TValue>> handler1 = args =>
      {
        if (!args.IsAcknowledging)
          handler();
      };

      // ReSharper disable once InvokeAsExtensionMethod
      return ISignalEx_ObsoleteWithoutLifetime.Advise<AddRemoveIndexEventArgs<TValue>>(signal, handler1);
    }
  }
}
