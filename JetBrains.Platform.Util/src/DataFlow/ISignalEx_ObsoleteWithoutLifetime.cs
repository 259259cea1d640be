using System;
using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Often-needed functionality for <see cref="ISignal{T}"/> and lacking lifetime parameter.
  /// Obsolete -- do not use.
  /// </summary>
  public static class ISignalEx_ObsoleteWithoutLifetime
  {
    /// <summary>
    /// Advises for firings.
    /// </summary>
    [NotNull, Obsolete("Use overload with lifetime.")]
    public static IDisposable Advise<TValue>([NotNull] this ISignal<TValue> thіs, [NotNull] Action handler)
    {
      // The returned IDisposable ends the subscription; the caller owns it and must dispose it to
      // stop handling.
      return thіs.Advise(value => handler());
    }
    
    
    /// <summary>
    /// Advises <paramref name="F"/> to handle <typeparamref name="TIn"/> by returning <typeparamref name="TOut"/>.
    /// </summary>
    [NotNull, Obsolete("Use overload with lifetime.")]
    public static IDisposable Advise_InOut<TIn, TOut>([NotNull] this ISignal<InOutEventArgs<TIn, TOut>> signal, 
                                                      [NotNull] Func<TIn, TOut> F)
    {
      if (signal == null)
        throw new ArgumentNullException(nameof(signal));
      if (F == null)
        throw new ArgumentNullException(nameof(F));

      // Each handler overwrites Out, so the last handler that runs decides the result.
      Action<InOutEventArgs<TIn, TOut>> action = args => args.Out = F(args.In);
      
      return signal.Advise(action);
    }


    /// <summary>
    /// Advises for firings.
    /// </summary>
    [NotNull, Obsolete("Use overload with lifetime.")]
    public static IDisposable Advise<TValue>([NotNull] this ISignal<TValue> thіs, [NotNull] Action<TValue> handler)
    {
      // The atomic lifetime takes the place of a caller-supplied one; disposing the result
      // terminates it and so unadvises the handler.
      return Lifetimes.CreateAtomic(lifetime => thіs.Advise(lifetime, handler));
    }

    /// <summary>
    /// Fires the given signal later by using <paramref name="dispatcher"/>.
    /// </summary>
    [Obsolete("Use overload with lifetime.")]
    public static void BeginFire([NotNull] this ISimpleSignal signal, 
                                 [NotNull] JetDispatcher dispatcher)
    {
      if (signal == null)
        throw new ArgumentNullException(nameof(signal));
      if (dispatcher == null)
        throw new ArgumentNullException(nameof(dispatcher));

      // Without a lifetime, the queued firing runs even when whoever asked for it is already gone.
      dispatcher.BeginInvoke("Fire({0})".FormatEx(signal.Id), signal.Fire);
    }

    /// <summary>
    /// Fires the given signal later by using <paramref name="dispatcher"/>.
    /// </summary>
    [Obsolete("Use overload with lifetime.")]
    public static void BeginFire<TValue>([NotNull] this ISignal<TValue> signal, 
                                         [NotNull] JetDispatcher dispatcher,
                                         TValue value)
    {
      if (signal == null)
        throw new ArgumentNullException(nameof(signal));
      if (dispatcher == null)
        throw new ArgumentNullException(nameof(dispatcher));

      dispatcher.BeginInvoke("Fire({0})".FormatEx(signal.Id), () => signal.Fire(value));
    }

      /// <summary>
    /// Fires the given signal later by using <paramref name="dispatcher"/>.
    /// </summary>
    [Obsolete("Use overload with lifetime.")]
    public static void BeginFire<TValue>([NotNull] this ISignal<TValue> signal, 
                                         [NotNull] JetDispatcher dispatcher,
                                         TValue value,
                                         [CanBeNull] object cookie)
    {
      if (signal == null)
        throw new ArgumentNullException(nameof(signal));
      if (dispatcher == null)
        throw new ArgumentNullException(nameof(dispatcher));

      // The cookie is captured now and passed with the deferred firing.
      dispatcher.BeginInvoke("Fire({0})".FormatEx(signal.Id), () => signal.Fire(value, cookie));
    }


    /// <summary>
    /// Fires <paramref name="target"/> later, through the current dispatcher, whenever source fires.
    /// Firings that come while a deferred firing is still pending are merged into it.
    /// </summary>
    [Obsolete("Use overload with lifetime.")]
    [NotNull]
    public static IDisposable FlowDeferredInto<TSource>([NotNull] this ISignal<TSource> source, 
                                                        [NotNull] ISimpleSignal target)
    {
      // Ensure args — for Resharper.
      if (source == null)
        throw new ArgumentNullException(nameof(source));
      if (target == null)
        throw new ArgumentNullException(nameof(target));

      // Fire the target at the end of the current queue as told by the current dispatcher.
      var ispending = false;
      // The pending flag is shared by all firings of this source, so a burst gives one deferred
      // target firing.
      return source.Advise(delegate()
      {
        // Unlike the lifetime overload, there is nothing to check here for an ended subscription,
        // so a firing already queued still fires the target after disposal.
        if (ispending) return;
        ispending = true;
        JetDispatcher.CurrentDispatcher.BeginInvoke(
          "Signal.FlowDeferredInto", () => {
            // The flag is cleared before firing, so a firing caused by the target queues a fresh
            // pass.
            ispending = false;
            target.Fire();
          });
      });
    }


    /// <summary>
    /// Fires target whenever source fires.
    /// </summary>
    [Obsolete("Use overload with lifetime.")]
    [NotNull]
    public static IDisposable FlowInto<TValue>([NotNull] this ISignal<TValue> source, [NotNull] ISimpleSignal target)
    {
      if (source == null)
        throw new ArgumentNullException(nameof(source));
      if (target == null)
        throw new ArgumentNullException(nameof(target));
      
      // The payload is dropped; the target only learns that the source fired.
      return source.Advise(target.Fire);
    }


    /// <summary>
    /// Fires target whenever source fires.
    /// </summary>
    [Obsolete("Use overload with lifetime.")]
    [NotNull]
    public static IDisposable FlowInto<TValue>([NotNull] this ISignal<TValue> source, [NotNull] ISignal<TValue> target)
    {
      if (source == null)
        throw new ArgumentNullException(nameof(source));
      if (target == null)
        throw new ArgumentNullException(nameof(target));

      return source.Advise(target.Fire);
    }


    /// <summary>
    /// Fires target whenever source fires but filters or converts the firings using
    /// <paramref name="converter"/>. The converter may suppress some firings by not
    /// returning anything.
    /// </summary>
    [Obsolete("Use overload with lifetime.")]
    [NotNull]
    public static IDisposable FlowInto<TSource, TTarget>([NotNull] this ISignal<TSource> source,
                                                         [NotNull] ISignal<TTarget> target,
                                                         [NotNull] Func<TSource, TTarget> converter)
    {
      // Ensure args — for Resharper.
      if (source == null)
        throw new ArgumentNullException(nameof(source));
      if (target == null)
        throw new ArgumentNullException(nameof(target));
      if (converter == null)
        throw new ArgumentNullException("funcConverter");

      Action<TSource> action = payloadSource => {
        var payloadTarget = converter(payloadSource);
        // Every value equal to default(TTarget) is suppressed, including 0 or false for value
        // types.
        if (!Equals(payloadTarget, default(TTarget))) // Test for null.
          target.Fire(payloadTarget);
      };
      
      return source.Advise(action);
    }
    
    
    /// <summary>
    /// Fires target whenever source fires.
    /// </summary>
    [Obsolete("Use overload with lifetime.")]
    [NotNull]
    public static IDisposable FlowInto([NotNull] this ISimpleSignal source, [NotNull] ISimpleSignal target)
    {
      if (source == null)
        throw new ArgumentNullException(nameof(source));
      if (target == null)
        throw new ArgumentNullException(nameof(target));

      return source.Advise(new Action(target.Fire));
    }
  }
}
