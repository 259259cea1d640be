using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Often-needed functionality for <see cref="ISignal{T}"/>.
  /// </summary>
  public static class ISignalEx
  {
    /// <summary>
    /// Advises on the signal <paramref name="thіs"/>.
    /// </summary>
    public static void Advise<TValue>([NotNull] this ISignal<TValue> thіs,
                                         [NotNull] Lifetime lifetime,
                                         [NotNull] Action handler)
    {
      // The payload is dropped, so the handler only learns that a firing happened, not what was
      // fired.
      thіs.Advise(lifetime, value => handler());
    }
    
    
    /// <summary>
    /// Advises <paramref name="F"/> to handle <typeparamref name="TIn"/> by returning
    /// <typeparamref name="TOut"/>.
    /// </summary>
    public static void Advise_InOut<TIn, TOut>([NotNull] this ISignal<InOutEventArgs<TIn, TOut>> thіs,
                                               [NotNull] Lifetime lifetime,
                                               [NotNull] Func<TIn, TOut> F)
    {
      if (thіs == null)
        throw new ArgumentNullException(nameof(thіs));
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));
      if (F == null)
        throw new ArgumentNullException(nameof(F));

      // Each handler overwrites Out, so with several handlers advised the last one to run decides
      // the result.
      Action<InOutEventArgs<TIn, TOut>> action = args => args.Out = F(args.In);
      
      thіs.Advise(lifetime, action);
    }


    /// <summary>
    /// Fires the given signal.
    /// </summary>
    public static TOut FireInOut<TIn, TOut>([NotNull] this ISignal<InOutEventArgs<TIn, TOut>> thіs,
                                            TIn @in, TOut outDefault)
    {
      // Ensure arg -- for Resharper.
      if (thіs == null)
        throw new ArgumentNullException(nameof(thіs));
      
      // Out starts as outDefault, so when nothing is advised or no handler sets it, the caller
      // gets outDefault back.
      var evArgs = new InOutEventArgs<TIn, TOut>(@in, outDefault);
      thіs.Fire(evArgs);
      return evArgs.Out;
    }
    
    /// <summary>
    /// Fires the given signal later by using <paramref name="dispatcher"/>.
    /// </summary>
    public static void BeginFire([NotNull] this ISimpleSignal thіs,
                                 [NotNull] Lifetime lifetime,
                                 [NotNull] JetDispatcher dispatcher)
    {
      // Ensure arg -- for Resharper.
      if (thіs == null)
        throw new ArgumentNullException(nameof(thіs));
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));
      if (dispatcher == null)
        throw new ArgumentNullException(nameof(dispatcher));

      // The signal's Id becomes the queued item's name, which helps when reading the dispatcher
      // queue; the firing itself is skipped if the lifetime ends before it runs.
      dispatcher.BeginInvoke(lifetime, "Fire({0})".FormatEx(thіs.Id), thіs.Fire);
    }

    /// <summary>
    /// Fires the given signal later by using <paramref name="dispatcher"/>.
    /// </summary>
    public static void BeginFire<TValue>([NotNull] this ISignal<TValue> thіs,
                                         Lifetime lifetime,
                                         [NotNull] JetDispatcher dispatcher,
                                         TValue value)
    {
      // Ensure arg -- for Resharper.
      if (thіs == null)
        throw new ArgumentNullException(nameof(thіs));
      if (dispatcher == null)
        throw new ArgumentNullException(nameof(dispatcher));

      // The value is captured now and fired later, so a mutable payload changed in the meantime is
      // fired in its changed state.
      dispatcher.BeginInvoke(lifetime, "Fire({0})".FormatEx(thіs.Id), () => thіs.Fire(value));
    }

    /// <summary>
    /// Fires the given signal later by using <paramref name="dispatcher"/>.
    /// </summary>
    public static void BeginFire<TValue>([NotNull] this ISignal<TValue> thіs,
                                         [NotNull] Lifetime lifetime,
                                         [NotNull] JetDispatcher dispatcher,
                                         TValue value,
                                         [Optional, CanBeNull] object cookie)
    {
      // Ensure arg -- for Resharper.
      if (thіs == null)
        throw new ArgumentNullException(nameof(thіs));
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));
      if (dispatcher == null)
        throw new ArgumentNullException(nameof(dispatcher));

      // The cookie travels with the value, letting handlers tell this deferred firing apart, for
      // example as a write token.
      dispatcher.BeginInvoke(lifetime, "Fire({0})".FormatEx(thіs.Id), () => thіs.Fire(value, cookie));
    }


    /// <summary>
    /// Fires the given signal.
    /// </summary>
    public static TValue Fire<TValue>([NotNull] this ISignal<OutEventArgs<TValue>> thіs)
    {
      // Ensure arg -- for Resharper.
      if (thіs == null)
        throw new ArgumentNullException(nameof(thіs));
      
      // Out is never set before firing, so with no handler that sets it the result is
      // default(TValue), such as null or zero.
      var evArgs = new OutEventArgs<TValue>();
      thіs.Fire(evArgs);
      return evArgs.Out;
    }

    /// <summary>
    /// Fires the given signal.
    /// </summary>
    public static TOut FireInOut<TIn, TOut>([NotNull] this ISignal<InOutEventArgs<TIn, TOut>> thіs, TIn @in)
    {
      // Ensure arg -- for Resharper.
      if (thіs == null)
        throw new ArgumentNullException(nameof(thіs));
      
      // Without an explicit default, Out keeps whatever the event args constructor gives it,
      // unless a handler sets it.
      var evArgs = new InOutEventArgs<TIn, TOut>(@in);
      thіs.Fire(evArgs);
      return evArgs.Out;
    }


    /// <summary>
    /// Fires <paramref name="target"/> later, through the current dispatcher, whenever this signal fires.
    /// Firings that come while a deferred firing is still pending are merged into it.
    /// </summary>
    public static void FlowDeferredInto<TSource>([NotNull] this ISignal<TSource> source, [NotNull] Lifetime lifetime,
                                                    [NotNull] ISimpleSignal target)
    {
      // Ensure args -- for Resharper.
      if (source == null)
        throw new ArgumentNullException(nameof(source));
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));
      if (target == null)
        throw new ArgumentNullException(nameof(target));

      // Fire the target at the end of the current queue as told by the current dispatcher.
      var ispending = false;
      // The flag is shared by every firing of this source, so a burst of firings before the
      // dispatcher runs gives one target firing, not one per source firing.
      source.Advise(lifetime, delegate
      {
        if (ispending) return;
        // A firing that arrives after termination queues nothing, so the flag is never left set by
        // work that would not run.
        if (lifetime.IsTerminated) return;
        
        // The flag is set before queuing, so a firing that happens during BeginInvoke is still
        // merged.
        ispending = true;
        JetDispatcher.CurrentDispatcher.BeginInvoke(lifetime,
          "Signal.FlowDeferredInto", () => {
            // The flag is cleared before firing the target, so a source firing caused by the
            // target queues a new pass instead of being lost.
            ispending = false;
            target.Fire();
          });
      });
    }


    /// <summary>
    /// Fires target whenever source fires.
    /// </summary>
    public static void FlowInto<TValue>([NotNull] this ISignal<TValue> source, [NotNull] Lifetime lifetime,
                                        [NotNull] ISimpleSignal target)
    {
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));
      if (source == null)
        throw new ArgumentNullException(nameof(source));
      if (target == null)
        throw new ArgumentNullException(nameof(target));
      
      // Only the fact of the firing passes on; the payload of TValue is dropped.
      Advise(source, lifetime, target.Fire);
    }


    /// <summary>
    /// Fires target whenever source fires.
    /// </summary>
    public static void FlowInto<TValue>([NotNull] this ISignal<TValue> source, [NotNull] Lifetime lifetime,
                                        [NotNull] ISignal<TValue> target)
    {
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));
      if (source == null)
        throw new ArgumentNullException(nameof(source));
      if (target == null)
        throw new ArgumentNullException(nameof(target));

      source.Advise(lifetime, target.Fire);
    }


    /// <summary>
    /// Fires target whenever source fires but filters or converts the firings using
    /// <paramref name="FConvert"/>. The converter may suppress some firings by not returning anything.
    /// </summary>
    public static void FlowInto<TSource, TTarget>([NotNull] this ISignal<TSource> source, [NotNull] Lifetime lifetime,
                                                  [NotNull] ISignal<TTarget> target,
                                                  [NotNull] Func<TSource, TTarget> FConvert)
    {
      // Ensure args — for Resharper.
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));
      if (source == null)
        throw new ArgumentNullException(nameof(source));
      if (target == null)
        throw new ArgumentNullException(nameof(target));
      if (FConvert == null)
        throw new ArgumentNullException(nameof(FConvert));

      source.Advise(lifetime, payloadSource => {
        var payloadTarget = FConvert(payloadSource);
        // Any converted value equal to default(TTarget) is suppressed, not only null; for value
        // types this drops legitimate results such as 0 or false.
        if (!Equals(payloadTarget, default(TTarget))) // Test for null.
          target.Fire(payloadTarget);
      });
    }


    /// <summary>
    /// Fires target whenever source fires.
    /// </summary>
    public static void FlowInto([NotNull] this ISimpleSignal source, [NotNull] Lifetime lifetime,
                                [NotNull] ISimpleSignal target)
    {
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));
      if (source == null)
        throw new ArgumentNullException(nameof(source));
      if (target == null)
        throw new ArgumentNullException(nameof(target));

      source.Advise(lifetime, target.Fire);
    }
  
  
    /// <summary>
    /// You may want to log firings of <paramref name="thіs"/> while you work out what is going on.
    /// You're expected to use an atomic lifetime, but it's not enforced.
    /// </summary>
    /// <param name="prefix">Use a short, distinct string to easily spot 
    /// this particular firing's log entries, rather than the signal's type name or anything, 
    /// that may or may not be the same for multiple firing loggings. 
    /// This can be <c>String.Empty</c> which case the prefix is omitted.</param>
    /// <param name="lifetime">Once this is terminated, the logging is ended. 
    /// </param>
    public static void LogFirings<TValue>([NotNull] this ISignal<TValue> thіs,
                                          [NotNull] Lifetime lifetime,
                                          [NotNull] string prefix)
    {
      // Verify args -- for Resharper.
      if (thіs == null)
        throw new ArgumentNullException(nameof(thіs));
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));
      if (prefix == null)
        throw new ArgumentNullException(nameof(prefix));

      /* {0} is the optional prefix expressed in the fancy manner.
       * {1} is <c>this.Id</c>, quoted if needed.
       * {2} is the payload supplied in the signal firing.
       */
      const string LogFormat = "{0}{1}: fired {2}.";

      // Add the optional prefix in the fancy manner.
      var sPrefixOrNothing = (prefix.Length > 0) ? "[{0}] ".FormatEx(prefix) : "";
      
      // The Id is read on every firing, not once when advising.
      thіs.Advise(lifetime, (payload) => Util.Logger.LogMessage(LogFormat, sPrefixOrNothing, Util.StringUtil.QuoteIfNeeded(thіs.Id.ToString()), payload));
    }
    
    
    /// <summary>
    /// Like <see cref="LogFirings"/> overload but it deduces the instance's type name
    /// as either the type of <paramref name="logprefix"/> in case <paramref name="logprefix"/>
    /// is a <see cref="Type"/>, or <paramref name="logprefix"/>'s runtime type's name otherwise.
    /// </summary>
    public static void LogFirings<TValue>([NotNull] this ISignal<TValue> thіs,
                                          [NotNull] Lifetime lifetime,
                                          [NotNull] object logprefix)
    {
      // Verify args — for Resharper.
      if (thіs == null)
        throw new ArgumentNullException(nameof(thіs));
      if (lifetime == null)
        throw new ArgumentNullException(nameof(lifetime));
      if (logprefix == null)
        throw new ArgumentNullException(nameof(logprefix));

      // Passing a Type logs that type's name, while passing any other object logs its runtime
      // type's name; for example, passing this from a view logs the view class name.
      var prefix = (logprefix is Type) ? ((Type)logprefix).Name : logprefix.GetType().Name;
      LogFirings(thіs, lifetime, prefix);
    }
  }
}
