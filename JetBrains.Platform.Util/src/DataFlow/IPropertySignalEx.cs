/*
 * Filtered subscriptions to a property change signal, each passing a lifetime on to
 * ISignal.Advise. The signal and lifetime are null-checked. The caller's handler is then wrapped
 * in a delegate that tests HasOld, HasNew and sometimes the old or new value, and passes on only
 * matching events, either with the event args or with no arguments. Value tests compare against
 * default(TValue) with object.Equals, so null, 0 and false all count as the empty value. The
 * methods share no state.
 */
namespace JetBrains.DataFlow
{
    using System;

    using JetBrains.Annotations;

    public static class IPropertySignalEx
    {
        /// <summary>
        /// Calls FHandler when the old value exists and is not default(TValue), whatever the new
        /// value is and even if there is none. For bool, that is any event whose old value is true;
        /// for a reference type, any event leaving a non-null value.
        /// </summary>
        public static void Advise_FallingFront<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Action FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(PropertyChangedEventArgs<TValue> args)
                {
                    // object.Equals is used instead of == so the test works for an unconstrained
                    // TValue and treats a null Old as equal to default.
                    if (args.HasOld && !object.Equals(args.Old, default(TValue)))
                        FHandler();
                });
        }

        /// <summary>
        /// Same falling-front test as the overload above, but FHandler receives the event args.
        /// </summary>
        public static void Advise_FallingFront<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Action<PropertyChangedEventArgs<TValue>> FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(PropertyChangedEventArgs<TValue> args)
                {
                    if (args.HasOld && !object.Equals(args.Old, default(TValue)))
                        FHandler(args);
                });
        }

        /// <summary>
        /// Unlike Advise_FallingFront, a new value must also be present. For example, true -&gt;
        /// false calls handler, while false -&gt; true, or an event with old true and no new value,
        /// does not.
        /// </summary>
        public static void Advise_FallingFrontHasNew([NotNull] this ISignal<PropertyChangedEventArgs<bool>> signal, [NotNull] Lifetime lifetime, [NotNull] Action handler)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (handler == null)
                throw new ArgumentNullException("handler");
            signal.Advise(lifetime, delegate(PropertyChangedEventArgs<bool> args)
                {
                    // args.Old is read only after HasOld is confirmed, so a missing old value
                    // never counts as true.
                    if (args.HasNew && args.HasOld && args.Old)
                        handler();
                });
        }

        /// <summary>
        /// Passes on each event that carries a new value, including a new value of null or default;
        /// events that have only an old value are dropped.
        /// </summary>
        public static void Advise_HasNew<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Action<PropertyChangedEventArgs<TValue>> FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(PropertyChangedEventArgs<TValue> args)
                {
                    if (args.HasNew)
                        FHandler(args);
                });
        }

        /// <summary>
        /// Same HasNew filter, with FHandler called without arguments.
        /// </summary>
        public static void Advise_HasNew<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Action FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(PropertyChangedEventArgs<TValue> args)
                {
                    if (args.HasNew)
                        FHandler();
                });
        }

        /// <summary>
        /// Passes on events that carry an old value, whatever the new one is, so an event with only
        /// a new value never reaches FHandler.
        /// </summary>
        public static void Advise_HasOld<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Action<PropertyChangedEventArgs<TValue>> FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(PropertyChangedEventArgs<TValue> args)
                {
                    if (args.HasOld)
                        FHandler(args);
                });
        }

        /// <summary>
        /// Same HasOld filter, with FHandler called without arguments.
        /// </summary>
        public static void Advise_HasOld<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Action FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(PropertyChangedEventArgs<TValue> args)
                {
                    if (args.HasOld)
                        FHandler();
                });
        }

        /// <summary>
        /// Same condition as Advise_RaisingFront: a new value must exist and differ from
        /// default(TValue). For int, a change to 0 is dropped and a change to 5 passes; for a
        /// reference type, a change to null is dropped.
        /// </summary>
        public static void Advise_NewNotNull<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Action<PropertyChangedEventArgs<TValue>> FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(PropertyChangedEventArgs<TValue> args)
                {
                    if (args.HasNew && !object.Equals(args.New, default(TValue)))
                        FHandler(args);
                });
        }

        /// <summary>
        /// Same non-default new-value filter, with FHandler called without arguments.
        /// </summary>
        public static void Advise_NewNotNull<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Action FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(PropertyChangedEventArgs<TValue> args)
                {
                    if (args.HasNew && !object.Equals(args.New, default(TValue)))
                        FHandler();
                });
        }

        /// <summary>
        /// Only events that carry both an old and a new value pass; an event missing either side is
        /// filtered out.
        /// </summary>
        public static void Advise_NoAcknowledgement<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Action<PropertyChangedEventArgs<TValue>> FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(PropertyChangedEventArgs<TValue> args)
                {
                    if (args.HasNew && args.HasOld)
                        FHandler(args);
                });
        }

        /// <summary>
        /// Same both-sides filter, with FHandler called without arguments.
        /// </summary>
        public static void Advise_NoAcknowledgement<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Action FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(PropertyChangedEventArgs<TValue> args)
                {
                    if (args.HasNew && args.HasOld)
                        FHandler();
                });
        }

        /// <summary>
        /// The same both-sides filter applied to a signal of BeforePropertyChangedEventArgs rather
        /// than PropertyChangedEventArgs.
        /// </summary>
        public static void Advise_NoAcknowledgement<TValue>([NotNull] this ISignal<BeforePropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Action<BeforePropertyChangedEventArgs<TValue>> FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(BeforePropertyChangedEventArgs<TValue> args)
                {
                    if (args.HasNew && args.HasOld)
                        FHandler(args);
                });
        }

        /// <summary>
        /// Before-change variant of the both-sides filter, with FHandler called without arguments.
        /// </summary>
        public static void Advise_NoAcknowledgement<TValue>([NotNull] this ISignal<BeforePropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Action FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(BeforePropertyChangedEventArgs<TValue> args)
                {
                    if (args.HasNew && args.HasOld)
                        FHandler();
                });
        }

        /// <summary>
        /// Fires when the new value exists and is not default(TValue): for bool, a change to true;
        /// for a reference type, a change to non-null. The old value is not tested, so an event
        /// with no old value, or true -&gt; true, also fires.
        /// </summary>
        public static void Advise_RaisingFront<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Action FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(PropertyChangedEventArgs<TValue> args)
                {
                    if (args.HasNew && !object.Equals(args.New, default(TValue)))
                        FHandler();
                });
        }

        /// <summary>
        /// Same raising-front test, with FHandler receiving the event args.
        /// </summary>
        public static void Advise_RaisingFront<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Action<PropertyChangedEventArgs<TValue>> FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(PropertyChangedEventArgs<TValue> args)
                {
                    if (args.HasNew && !object.Equals(args.New, default(TValue)))
                        FHandler(args);
                });
        }

        /// <summary>
        /// Calls FHandler when the new value equals valueWhen by object.Equals, so a null valueWhen
        /// matches a null new value; events without a new value are skipped.
        /// </summary>
        public static void Advise_When<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, TValue valueWhen, [NotNull] Action FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            thіs.Advise(lifetime, delegate(PropertyChangedEventArgs<TValue> args)
                {
                    if (args.HasNew && object.Equals(args.New, valueWhen))
                        FHandler();
                });
        }

        /// <summary>
        /// FFilter sees only the new value, and FHandler gets that value rather than the event
        /// args.
        /// </summary>
        public static void Advise_When<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> thіs, [NotNull] Lifetime lifetime, [NotNull] Func<TValue, bool> FFilter, [NotNull] Action<TValue> FHandler)
        {
            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (FFilter == null)
                throw new ArgumentNullException("FFilter");
            if (FHandler == null)
                throw new ArgumentNullException("FHandler");
            thіs.Advise(lifetime, delegate(PropertyChangedEventArgs<TValue> args)
                {
                    // HasNew is tested first, so FFilter is never called for an event without a
                    // new value.
                    if (args.HasNew && FFilter(args.New))
                        FHandler(args.New);
                });
        }
    }
}
