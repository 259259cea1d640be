/*
 * Lifetime-free counterparts of the filtered change subscriptions. Each method null-checks the
 * signal and handler and builds a delegate h that tests HasOld, HasNew and, in the front variants,
 * the value against default(TValue) via object.Equals. It then returns the IDisposable that
 * signal.Advise(h) gives back, which the caller holds in place of a lifetime. Value tests treat
 * null, 0 and false alike as the empty value.
 */
namespace JetBrains.DataFlow
{
    using System;

    using JetBrains.Annotations;
    using JetBrains.DataFlow;

    public static class IPropertySignalEx_ObsoleteWithoutLifetime
    {
        /// <summary>
        /// Calls handler when an old value exists and is not default(TValue), whether or not a new
        /// value is present; for bool, any event leaving true.
        /// </summary>
        [NotNull]
        [Obsolete("Use overload with lifetime.")]
        public static IDisposable Advise_FallingFront<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> signal, [NotNull] Action handler)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            if (handler == null)
                throw new ArgumentNullException("handler");

            Action<PropertyChangedEventArgs<TValue>> h = args =>
            {
                if (args.HasOld && !object.Equals(args.Old, default(TValue)))
                    handler();
            };

            return signal.Advise(h);
        }

        /// <summary>
        /// Same falling-front test, passing the event args to handler.
        /// </summary>
        [NotNull]
        [Obsolete("Use overload with lifetime.")]
        public static IDisposable Advise_FallingFront<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> signal, [NotNull] Action<PropertyChangedEventArgs<TValue>> handler)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            if (handler == null)
                throw new ArgumentNullException("handler");

            Action<PropertyChangedEventArgs<TValue>> h = args =>
            {
                if (args.HasOld && !object.Equals(args.Old, default(TValue)))
                    handler(args);
            };

            return signal.Advise(h);
        }

        /// <summary>
        /// Needs a new value, an old value and old equal to true, so true -&gt; false calls handler
        /// while an event lacking either side does not.
        /// </summary>
        [NotNull]
        [Obsolete("Use overload with lifetime.")]
        public static IDisposable Advise_FallingFrontHasNew([NotNull] this ISignal<PropertyChangedEventArgs<bool>> signal, [NotNull] Action handler)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            if (handler == null)
                throw new ArgumentNullException("handler");

            Action<PropertyChangedEventArgs<bool>> h = args =>
            {
                if (args.HasNew && args.HasOld && args.Old)
                    handler();
            };
            return signal.Advise(h);
        }

        /// <summary>
        /// Passes on each event that carries a new value, even a null or default one.
        /// </summary>
        [NotNull]
        [Obsolete("Use overload with lifetime.")]
        public static IDisposable Advise_HasNew<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> signal, [NotNull] Action<PropertyChangedEventArgs<TValue>> handler)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            if (handler == null)
                throw new ArgumentNullException("handler");
            Action<PropertyChangedEventArgs<TValue>> h = args =>
            {
                if (args.HasNew)
                    handler(args);
            };
            return signal.Advise(h);
        }

        /// <summary>
        /// Same HasNew filter, with handler called without arguments.
        /// </summary>
        [NotNull]
        [Obsolete("Use overload with lifetime.")]
        public static IDisposable Advise_HasNew<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> signal, [NotNull] Action handler)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            if (handler == null)
                throw new ArgumentNullException("handler");
            Action<PropertyChangedEventArgs<TValue>> h = args =>
            {
                if (args.HasNew)
                    handler();
            };
            return signal.Advise(h);
        }

        /// <summary>
        /// Before-change events pass only when both an old and a new value are present.
        /// </summary>
        [NotNull]
        [Obsolete("Use overload with lifetime.")]
        public static IDisposable Advise_NoAcknowledgement<TValue>([NotNull] this ISignal<BeforePropertyChangedEventArgs<TValue>> signal, [NotNull] Action<BeforePropertyChangedEventArgs<TValue>> handler)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            if (handler == null)
                throw new ArgumentNullException("handler");
            Action<BeforePropertyChangedEventArgs<TValue>> h = args =>
            {
                if (args.HasNew && args.HasOld)
                    handler(args);
            };
            return signal.Advise(h);
        }

        /// <summary>
        /// Change events pass only when both an old and a new value are present.
        /// </summary>
        [NotNull]
        [Obsolete("Use overload with lifetime.")]
        public static IDisposable Advise_NoAcknowledgement<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> signal, [NotNull] Action<PropertyChangedEventArgs<TValue>> handler)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            if (handler == null)
                throw new ArgumentNullException("handler");
            Action<PropertyChangedEventArgs<TValue>> h = args =>
            {
                if (args.HasNew && args.HasOld)
                    handler(args);
            };
            return signal.Advise(h);
        }

        /// <summary>
        /// Same both-sides filter on change events, with handler called without arguments.
        /// </summary>
        [NotNull]
        [Obsolete("Use overload with lifetime.")]
        public static IDisposable Advise_NoAcknowledgement<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> signal, [NotNull] Action handler)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            if (handler == null)
                throw new ArgumentNullException("handler");
            Action<PropertyChangedEventArgs<TValue>> h = args =>
            {
                if (args.HasNew && args.HasOld)
                    handler();
            };
            return signal.Advise(h);
        }

        /// <summary>
        /// Same both-sides filter on before-change events, with handler called without arguments.
        /// </summary>
        [NotNull]
        [Obsolete("Use overload with lifetime.")]
        public static IDisposable Advise_NoAcknowledgement<TValue>([NotNull] this ISignal<BeforePropertyChangedEventArgs<TValue>> signal, [NotNull] Action handler)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            if (handler == null)
                throw new ArgumentNullException("handler");
            Action<BeforePropertyChangedEventArgs<TValue>> h = args =>
            {
                if (args.HasNew && args.HasOld)
                    handler();
            };
            return signal.Advise(h);
        }

        /// <summary>
        /// Fires when the new value exists and is not default(TValue); the old value is never
        /// looked at, so an event with no old value still fires.
        /// </summary>
        [NotNull]
        [Obsolete("Use overload with lifetime.")]
        public static IDisposable Advise_RaisingFront<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> signal, [NotNull] Action handler)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            if (handler == null)
                throw new ArgumentNullException("handler");
            Action<PropertyChangedEventArgs<TValue>> h = args =>
            {
                if (args.HasNew && !object.Equals(args.New, default(TValue)))
                    handler();
            };
            return signal.Advise(h);
        }

        /// <summary>
        /// Same raising-front test, passing the event args to handler.
        /// </summary>
        [NotNull]
        [Obsolete("Use overload with lifetime.")]
        public static IDisposable Advise_RaisingFront<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> signal, [NotNull] Action<PropertyChangedEventArgs<TValue>> handler)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            if (handler == null)
                throw new ArgumentNullException("handler");
            Action<PropertyChangedEventArgs<TValue>> h = args =>
            {
                if (args.HasNew && !object.Equals(args.New, default(TValue)))
                    handler(args);
            };
            return signal.Advise(h);
        }

        /// <summary>
        /// filter sees only the new value and is skipped for events without one; handler receives
        /// that value, not the event args.
        /// </summary>
        [NotNull]
        [Obsolete("Use overload with lifetime.")]
        public static IDisposable Advise_When<TValue>([NotNull] this ISignal<PropertyChangedEventArgs<TValue>> signal, [NotNull] Func<TValue, bool> filter, [NotNull] Action<TValue> handler)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            if (filter == null)
                throw new ArgumentNullException("filter");
            if (handler == null)
                throw new ArgumentNullException("handler");
            Action<PropertyChangedEventArgs<TValue>> h = args =>
            {
                if (args.HasNew && filter(args.New))
                    handler(args.New);
            };
            return signal.Advise(h);
        }
    }
}
