/*
 * Extension helpers that attach threading checks to data-flow properties, signals and collections,
 * and that forward changes from a source into a target. The check helpers subscribe an assertion
 * (dispatcher access, reentrancy guard or thread affinity) to the object's before-change or
 * before-add/remove event, so the assertion runs before each modification. The flow helpers do not
 * write to the target inside the source event. They hand the write to a guard, scheduler or
 * merger. Helpers that take no guard or IThreading argument resolve IThreading through
 * PlatformObsoleteStatics.
 */
namespace JetBrains.Application
{
    using System;
    using System.Collections.Generic;
    using JetBrains.Annotations;
    using JetBrains.DataFlow;
    using JetBrains.Threading;
    using JetBrains.Util;
    using JetBrains.Util.Concurrency;

    public static class DataFlowEx
    {
        /// <summary>
        /// The assertion is placed on the signal's Property, so it runs before each value change of
        /// that property.
        /// </summary>
        [NotNull]
        public static IDisposable AssertUiThreadFiring<TValue>([NotNull] this ISignal<TValue> signal) {
            return AssertUiThreadModifications(signal.Property);
        }

        /// <summary>
        /// Subscribes the UI dispatcher's AssertAccess to BeforeAddRemove, so the calling thread is
        /// checked before the collection changes; the returned IDisposable is the subscription from
        /// Advise_NoAcknowledgement.
        /// </summary>
        [NotNull]
        public static IDisposable AssertUiThreadModifications<T>([NotNull] this ICollectionEvents<T> collection) {
            var dispatcher = PlatformObsoleteStatics.Instance.GetComponent<IThreading>().Dispatcher;
            return collection.BeforeAddRemove.Advise_NoAcknowledgement(dispatcher.AssertAccess);
        }

        /// <summary>
        /// Same as the collection overload, but the check is attached to BeforeChange.
        /// </summary>
        [NotNull]
        public static IDisposable AssertUiThreadModifications<TValue>([NotNull] this IProperty<TValue> property) {
            var dispatcher = PlatformObsoleteStatics.Instance.GetComponent<IThreading>().Dispatcher;
            return property.BeforeChange.Advise_NoAcknowledgement(dispatcher.AssertAccess);
        }

        /// <summary>
        /// The value is not set during this call: SetValue is queued on IThreading under the name
        /// "SetValue(id)". Value and cookie are captured now, so the queued call writes exactly
        /// these.
        /// </summary>
        public static void BeginSetGuarded<TValue>(
            [NotNull] this IProperty<TValue> property, TValue value, [CanBeNull] object cookie) {
            if (property == null)
                throw new ArgumentNullException("property");
            PlatformObsoleteStatics.Instance.GetComponent<IThreading>().Queue(
              "SetValue(" + property.Id + ")", () => property.SetValue(value, cookie));
        }

        /// <summary>
        /// The reentrancy guard is resolved once, when this is called. Each later BeforeChange runs
        /// the guard check through Logger.Annotate with an empty handler. The subscription takes no
        /// lifetime.
        /// </summary>
        [NotNull]
        [Obsolete("Use other overloads.")]
        public static Property<TValue> EnsureGuarded<TValue>([NotNull] this Property<TValue> property) {
            if (property == null)
                throw new ArgumentNullException("property");
            Action FAssert = PlatformObsoleteStatics.Instance.GetComponent<IThreading>().ReentrancyGuard.AssertGuarded;
            property.BeforeChange.Advise(
                 () => Logger.Annotate(FAssert, ex => { }));
            return property;
        }

        /// <summary>
        /// The cast is required: without it the call would bind to this same Property&lt;TValue&gt;
        /// overload and recurse without end. With it, the IProperty&lt;TValue&gt; overload
        /// validates the lifetime and guard and does the work.
        /// </summary>
        [NotNull]
        public static Property<TValue> EnsureGuarded<TValue>([NotNull] this Property<TValue> property, [NotNull] Lifetime lifetime, [NotNull] ReentrancyGuard guard) {
            if (property == null)
                throw new ArgumentNullException("property");
            ((IProperty<TValue>)property).EnsureGuarded(lifetime, guard);
            return property;
        }

        /// <summary>
        /// Takes the guard from the given IThreading and forwards to the lifetime and guard
        /// overload.
        /// </summary>
        [NotNull]
        public static Property<TValue> EnsureGuarded<TValue>([NotNull] this Property<TValue> property, [NotNull] Lifetime lifetime, [NotNull] IThreading threading) {
            return property.EnsureGuarded(lifetime, threading.ReentrancyGuard);
        }

        /// <summary>
        /// Uses EternalLifetime, so the subscription is never ended by a lifetime.
        /// </summary>
        [NotNull]
        public static Property<TValue> EnsureGuarded<TValue>([NotNull] this Property<TValue> property, [NotNull] ReentrancyGuard guard) {
            return property.EnsureGuarded(EternalLifetime.Instance, guard);
        }

        /// <summary>
        /// The core overload checks all three arguments, and it ties the BeforeChange subscription
        /// to the given lifetime.
        /// </summary>
        [NotNull]
        public static IProperty<TValue> EnsureGuarded<TValue>([NotNull] this IProperty<TValue> property, [NotNull] Lifetime lifetime, [NotNull] ReentrancyGuard guard) {
            if (property == null)
                throw new ArgumentNullException("property");
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (guard == null)
                throw new ArgumentNullException("guard");

            // Binding the method here fixes the guard instance at setup time.
            Action FAssert = guard.AssertGuarded;
            property.BeforeChange.Advise(lifetime,
                 () => Logger.Annotate(FAssert, ex => { }));

            return property;
        }

        /// <summary>
        /// Same check as the property overloads, attached to the signal's Property. The guard comes
        /// from the statics, and the subscription takes no lifetime.
        /// </summary>
        [NotNull]
        public static Signal<TValue> EnsureGuarded<TValue>([NotNull] this Signal<TValue> signal) {
            if (signal == null)
                throw new ArgumentNullException("signal");
            Action FAssert = PlatformObsoleteStatics.Instance.GetComponent<IThreading>().ReentrancyGuard.AssertGuarded;
            signal.Property.BeforeChange.Advise(
                 () => Logger.Annotate(FAssert, ex => { }));
            return signal;
        }

        [NotNull]
        public static SimpleSignal EnsureGuarded([NotNull] this SimpleSignal signal)
        {
            if (signal == null)
                throw new ArgumentNullException("signal");
            Action FAssert = PlatformObsoleteStatics.Instance.GetComponent<IThreading>().ReentrancyGuard.AssertGuarded;
            signal.Property.BeforeChange.Advise(
                 () => Logger.Annotate(FAssert, ex => { }));
            return signal;
        }

        /// <summary>
        /// The guard check runs before each add or remove. No lifetime is passed to Advise.
        /// </summary>
        [NotNull]
        public static CollectionEvents<TValue> EnsureGuarded<TValue>(
            [NotNull] this CollectionEvents<TValue> coll, [NotNull] ReentrancyGuard guard) {

            if (coll == null)
                throw new ArgumentNullException("coll");
            if (guard == null)
                throw new ArgumentNullException("guard");

            Action FAssert = guard.AssertGuarded;
            coll.BeforeAddRemove.Advise(
                () => Logger.Annotate(FAssert, ex => { }));

            return coll;
        }

        /// <summary>
        /// Dictionary counterpart of the collection overload. The check is attached to
        /// BeforeAddRemove.
        /// </summary>
        [NotNull]
        public static DictionaryEvents<TKey, TValue> EnsureGuarded<TKey, TValue>(
            [NotNull] this DictionaryEvents<TKey, TValue> thіs, [NotNull] ReentrancyGuard guard) {

            if (thіs == null)
                throw new ArgumentNullException("thіs");
            if (guard == null)
                throw new ArgumentNullException("guard");

            Action FAssert = guard.AssertGuarded;
            thіs.BeforeAddRemove.Advise(
                () => Logger.Annotate(FAssert, ex => { }));

            return thіs;
        }

        /// <summary>
        /// Creates a thread affinity validator for the dispatcher's thread with EternalLifetime,
        /// and returns the property for chaining.
        /// </summary>
        [NotNull]
        public static Property<TValue> EnsurePrimaryThread<TValue>([NotNull] this Property<TValue> property) {
            PropertyValidator.CreateThreadAffinityValidator(property, EternalLifetime.Instance,
                PlatformObsoleteStatics.Instance.GetComponent<IThreading>().Dispatcher.Thread);
            return property;
        }

        /// <summary>
        /// Keeps target following source for the lifetime. Each write goes through the guard.
        /// </summary>
        public static void FlowIntoGuarded_NoReplay<TValue>([NotNull] this IProperty<TValue> source,
            [NotNull] Lifetime lifetime, [NotNull] IProperty<TValue> target,
            [NotNull] ReentrancyGuard guard, [CanBeNull] object cookie = null, bool bPushInitialValuesImmediately = false)
        {
            if (lifetime == null)
                throw new ArgumentNullException("lifetime");
            if (guard == null)
                throw new ArgumentNullException("guard");
            // The initial value is copied only when the flag is set and the guard is executing at
            // that moment. Otherwise target keeps its value until source next changes.
            if (bPushInitialValuesImmediately && guard.IsExecuting) {
                target.SetValue(source.GetValue(null), cookie);
            }
            // The write reads source when it runs, not when the event fired. So if changes to 1
            // and then 2 are both queued, both runs write 2, and intermediate values are not
            // replayed.
            source.Change.Advise(lifetime, delegate {
                guard.ExecuteOrQueue(
                    string.Format("SetValue({0})", source.Id),
                    () => target.SetValue(source.GetValue(null), cookie));
            });
        }

        /// <summary>
        /// Schedules the sync through merger.ExecuteOrQueueOrMerge. Here threading is used only for
        /// the guard checks in the core.
        /// </summary>
        [NotNull]
        public static IDisposable FlowIntoGuarded_Replay<TValue>([NotNull] this ICollectionEvents<TValue> source,
            [NotNull] ICollectionEvents<TValue> target, [CanBeNull] object cookie, bool bPushInitialValuesImmediately,
            [NotNull] UnguardedCallbackMerger merger, IThreading threading) {
            if (merger == null)
                throw new ArgumentNullException("merger");
            return FlowIntoGuardedWithReplayCore(source, target, cookie, bPushInitialValuesImmediately,
                F => merger.ExecuteOrQueueOrMerge("FlowIntoGuardedCollection", F), threading);
        }


        /// <summary>
        /// Same flow, but invocator both schedules the sync through ExecuteOrQueue and supplies the
        /// guard checks.
        /// </summary>
        [NotNull]
        public static IDisposable FlowIntoGuarded_Replay<TValue>(
            [NotNull] this ICollectionEvents<TValue> source, [NotNull] ICollectionEvents<TValue> target,
            [CanBeNull] object cookie, bool bPushInitialValuesImmediately, IThreading invocator) {
            
            return FlowIntoGuardedWithReplayCore(source, target, cookie, bPushInitialValuesImmediately,
                F => invocator.ExecuteOrQueue("FlowIntoGuardedCollection", F), invocator);
        }


        /// <summary>
        /// Mirrors source additions and removals into target in their original order. The changes
        /// are applied later through FExecuteOrQueue rather than inside the source event.
        /// </summary>
        [NotNull]
        private static IDisposable FlowIntoGuardedWithReplayCore<TValue>(
            [NotNull] this ICollectionEvents<TValue> source, [NotNull] ICollectionEvents<TValue> target,
            [CanBeNull] object cookie, bool bPushInitialValuesImmediately, 
            [NotNull] Action<Action> FExecuteOrQueue, IThreading threading) {
            if (source == null)
                throw new ArgumentNullException("source");
            if (target == null)
                throw new ArgumentNullException("target");
            if (FExecuteOrQueue == null)
                throw new ArgumentNullException("FExecuteOrQueue");

            // Every current source item is added to target only when the flag is set and the
            // reentrancy guard is executing. Otherwise target receives only later changes.
            if (bPushInitialValuesImmediately && threading.ReentrancyGuard.IsExecuting) {
                source.ForEach(target.Add);
            }

            // The queue is shared by the AddRemove handler, which fills it, and FSyncCollections,
            // which drains it. The spin lock guards both sides.
            var queuePending = new Queue<FlowIntoCollectionAction<TValue>>();
            var lockPending = new SpinWaitLockRef();
            var FSyncCollections = new Action(() => {
                threading.LogAssertGuarded();
                lockPending.Enter();
                FlowIntoCollectionAction<TValue>[] actions;
                // The queue is copied and cleared under the lock, and the copy is applied after
                // Exit. That way target.Modify and its handlers run without the spin lock held,
                // and actions queued meanwhile wait for the next sync.
                try {
                    actions = queuePending.ToArray();
                    queuePending.Clear();
                }
                finally {
                    lockPending.Exit();
                }
                // Applied first-in first-out with the same cookie. For example, Add A and then
                // Remove B reach target as Modify(Add, A) and then Modify(Remove, B).
                foreach (var action in actions)
                    target.Modify(action.AddRemove, action.Value, cookie);
            });
            // The atomic lifetime owns both the ExecuteOrQueueSingular and the source
            // subscription. The returned IDisposable is what the caller holds for them.
            return Lifetimes.CreateAtomic(disposables => {
                var guard = new ExecuteOrQueueSingular(disposables, FSyncCollections, FExecuteOrQueue);
                // Each source event records its action under the lock, then asks the guard to run
                // the sync. One sync run drains every action queued by then.
                source.AddRemove.Advise(disposables, args => {
                    lockPending.Enter();
                    try {
                        queuePending.Enqueue(new FlowIntoCollectionAction<TValue> { AddRemove = args.Action, Value = args.Value });
                    }
                    finally {
                        lockPending.Exit();
                    }
                    guard.ExecuteOrQueue();
                });
            });
        }

        /// <summary>
        /// Records one pending change: whether it was an add or a remove, and the item.
        /// </summary>
        private struct FlowIntoCollectionAction<TValue>
        {
            public AddRemove AddRemove;
            public TValue Value;
        }
    }
}
