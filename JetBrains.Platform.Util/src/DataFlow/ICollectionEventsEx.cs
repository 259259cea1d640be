using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Special;


namespace JetBrains.DataFlow
{
    /// <summary>
    /// Extension methods for observable collections of values.
    /// </summary>
    public static class ICollectionEventsEx
    {
        /// <summary>
        /// Adds the specified value to the collection asynchroniously through the dispatcher.
        /// </summary>
        /// <typeparam name="TValue">The type of the value in the collection.</typeparam>
        /// <param name="thіs">The observable collection.</param>
        /// <param name="lifetimeAsyncOperation">The lifetime associated with the asynchroniously added value. The value is added asynchroniously. When the value is added but not dispatched yet and <paramref name="lifetimeAsyncOperation"/> gets terminated, the value is not going to be added.</param>
        /// <param name="dispatcher">The dispatcher through which the value is added into the collection.</param>
        /// <param name="item">The value to be added.</param>
        public static void BeginAdd<TValue>([NotNull] this ICollectionEvents<TValue> thіs, [NotNull] Lifetime lifetimeAsyncOperation, [NotNull] JetBrains.Threading.JetDispatcher dispatcher, TValue item)
        {
            if (thіs == null) throw new ArgumentNullException("thіs");
            if (lifetimeAsyncOperation == null) throw new ArgumentNullException("lifetimeAsyncOperation");
            if (dispatcher == null) throw new ArgumentNullException("dispatcher");

            // The dispatch is bound to lifetimeAsyncOperation, so terminating it before the queued
            // call runs drops the add; the Id only names the queued operation.
            dispatcher.BeginInvoke(
                lifetimeAsyncOperation,
                string.Format("AddItem({0})", thіs.Id),
                () => thіs.Add(item));
        }

        /// <summary>
        /// Creates a dependent readonly <see cref="DataFlow.IProperty{T}">property</see> auto-calculated from the source.
        /// </summary>
        /// <typeparam name="TItem">The type of items being observed.</typeparam>
        /// <param name="thіs">The observed collection.</param>
        /// <param name="lifetime">The lifetime within which the dependent property will be alive.</param>
        /// <returns>Returns the resulting property. Note that the property implicitly establishes <see cref="CollectionValidator.CreateReadonlyValidator{TValue}">readonly validator</see>. Target of this flow cannot be modified explicitly.</returns>
        /// <seealso cref="CreateIsEmpty"/>
        /// <seealso cref="CreateIsNotEmpty"/>
        public static IProperty<int> CreateCount<TItem>([NotNull] this ICollectionEvents<TItem> thіs, [NotNull] Lifetime lifetime)
        {
            if (thіs == null) throw new ArgumentNullException("thіs");
            if (lifetime == null) throw new ArgumentNullException("lifetime");

            var rotoken = new StandardPreconditions.ReadonlyToken("Collection.Count AutoCalculated Property");
            // The property starts from the current count and is made readonly with the same token
            // that the handler below passes to SetValue, so only this flow can change it while any
            // other writer is rejected.
            var property = new Property<int>(lifetime, thіs.Id.Id + "::Count", thіs.Count).EnsureReadonly(rotoken);
            // The handler reads args.Collection.Count on every add or remove event, so the value
            // always reflects the collection after the change rather than being counted up or down
            // incrementally.
            thіs.AddRemove.Advise(lifetime,
                                  args => property.SetValue(args.Collection.Count, rotoken));
            return property;
        }

        /// <summary>
        /// Creates a dependent IsEmpty property (=[source.Count=0], readonly) auto-calculated from the source.
        /// </summary>
        /// <typeparam name="TItem">The type of items being observed.</typeparam>
        /// <param name="thіs">The observed collection.</param>
        /// <param name="lifetime">The lifetime within which the dependent property will be alive.</param>
        /// <returns>Returns the resulting property. Note that the property implicitly establishes <see cref="CollectionValidator.CreateReadonlyValidator{TValue}">readonly validator</see>. Target of this flow cannot be modified explicitly.</returns>
        /// <seealso cref="CreateCount"/>
        /// <seealso cref="CreateIsNotEmpty"/>
        public static IProperty<bool> CreateIsEmpty<TItem>([NotNull] this ICollectionEvents<TItem> thіs, [NotNull] Lifetime lifetime)
        {
            if (thіs == null) throw new ArgumentNullException("thіs");
            if (lifetime == null) throw new ArgumentNullException("lifetime");

            var rotoken = new StandardPreconditions.ReadonlyToken("Collection.IsEmpty AutoCalculated Property");
            // Starts from the current emptiness so the property is correct before the first change
            // arrives; for example, a collection of 0 items yields true at once.
            var property = new Property<bool>(lifetime, thіs.Id.Id + "::IsEmpty", thіs.Count == 0).EnsureReadonly(rotoken);
            // Recomputed from the count on each event, so adding the first item flips it to false
            // and removing the last one flips it back to true.
            thіs.AddRemove.Advise(lifetime,
                                  args => property.SetValue(args.Collection.Count == 0, rotoken));
            return property;
        }

        /// <summary>
        /// Creates a dependent IsNotEmpty property (=[source.Count&gt;0], readonly) auto-calculated from the source.
        /// </summary>
        /// <typeparam name="TItem">The type of items being observed.</typeparam>
        /// <param name="thіs">The observed collection.</param>
        /// <param name="lifetime">The lifetime within which the dependent property will be alive.</param>
        /// <returns>Returns the resulting property. Note that the property implicitly establishes <see cref="CollectionValidator.CreateReadonlyValidator{TValue}">readonly validator</see>. Target of this flow cannot be modified explicitly.</returns>
        /// <seealso cref="CreateIsEmpty"/>
        /// <seealso cref="CreateCount"/>
        public static IProperty<bool> CreateIsNotEmpty<TItem>([NotNull] this ICollectionEvents<TItem> thіs, [NotNull] Lifetime lifetime)
        {
            if (thіs == null) throw new ArgumentNullException("thіs");
            if (lifetime == null) throw new ArgumentNullException("lifetime");

            var rotoken = new StandardPreconditions.ReadonlyToken("Collection.IsNotEmpty AutoCalculated Property");
            // Mirror of IsEmpty: a collection of 3 items starts as true, and the handler keeps it
            // equal to Count greater than 0.
            var property = new Property<bool>(lifetime, thіs.Id.Id + "::IsNotEmpty", thіs.Count > 0).EnsureReadonly(rotoken);
            thіs.AddRemove.Advise(lifetime,
                                  args => property.SetValue(args.Collection.Count > 0, rotoken));
            return property;
        }

        #region Logging

        /// <summary>
        /// Logs the collection changes using the <see cref="Logger"/> facility.
        /// </summary>
        /// <typeparam name="TValue">The type of item in the collection.</typeparam>
        /// <param name="thіs">The observable collection for which the changes will be logged.</param>
        /// <param name="lifetime">The lifetime of this logging. The logging operation will terminate when the lifetime is terminated.</param>
        /// <param name="prefix">The messages written into the log contain this prefix, which can be used to identify the source.</param>
        /// <exception cref="ArgumentNullException"><paramref name="thіs"/>, <paramref name="lifetime"/>, or <paramref name="prefix"/> are null.</exception>
        public static void LogChanges<TValue>([NotNull] this ICollectionEvents<TValue> thіs,
                                              [NotNull] Lifetime lifetime,
                                              [NotNull] string prefix)
        {
            if (thіs == null) throw new ArgumentNullException("thіs");
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (prefix == null) throw new ArgumentNullException("prefix");

            // An empty prefix yields no brackets at all, so messages never start with an empty "[]
            // ".
            string sPrefixOrNothing = prefix.Length > 0 ? string.Format("[{0}] ", prefix) : "";
            // Format slots: {3} is the count before the change and {4} the count after, printed
            // with an arrow between them in slot {5}. Counts are taken after the change, so the
            // before value is Count minus 1 for an add and Count plus 1 for a remove; adding to a
            // collection of 5 logs "4^5". Acknowledge events omit both counts and are marked
            // "(ACK)".
            thіs.AddRemove.Advise(lifetime,
                args => Logger.LogMessage("{0}{1}{2} {3}{5}{4}: {6}{7}.",
                                          sPrefixOrNothing,
                                          args.Collection.Id,
                                          args.IsAdding ? "++" : "--",
                                          args.IsAcknowledging ? "" : (args.Collection.Count + (args.IsAdding ? -1 : 1)).ToString("N0"),
                                          args.IsAcknowledging ? "" : args.Collection.Count.ToString("N0"),
                                          args.IsAdding ? "^" : "v",
                                          args.Value.QuoteIfNeeded(),
                                          args.IsAcknowledging ? " (ACK)" : ""));
        }

        /// <summary>
        /// Logs the collection changes using the <see cref="Logger"/> facility.
        /// </summary>
        /// <typeparam name="TValue">The type of item in the collection.</typeparam>
        /// <param name="thіs">The observable collection for which the changes will be logged.</param>
        /// <param name="lifetime">The lifetime of this logging. The logging operation will terminate when the lifetime is terminated.</param>
        /// <param name="logprefix">The log prefix. Message written into the log will contain an identifier of this object. Typically pass the log source obect, e.g. the calling object.</param>
        /// <exception cref="ArgumentNullException"><paramref name="thіs"/>, <paramref name="lifetime"/>, or <paramref name="logprefix"/> are null.</exception>
        public static void LogChanges<TValue>([NotNull] this ICollectionEvents<TValue> thіs, [NotNull] Lifetime lifetime, [NotNull] object logprefix)
        {
            if (thіs == null) throw new ArgumentNullException("thіs");
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (logprefix == null) throw new ArgumentNullException("logprefix");

            // A Type passed as logprefix supplies its own name; any other object is named by its
            // runtime type, so passing "this" logs the calling class name.
            LogChanges(thіs, lifetime, (logprefix as Type ?? logprefix.GetType()).Name);
        }

        #endregion

        #region ForEachItem

        /// <summary>
        /// <p>Allows to perform an action for each item in the collection. Additionally, the action gets an item lifetime.</p>
        /// </summary>
        /// <typeparam name="TValue">The type of item in the collection.</typeparam>
        /// <param name="thіs">The observable collection.</param>
        /// <param name="lifetime">The lifetime of the collection itself. The action will be added to the existing items when the operation is performed, and &mdash; to the items added into the collection &mdash; when the lifetime is open. When the collection lifetime is terminated, all open per-item lifetimes are terminated as well. It is, effectively, a shortened form of the <see cref="AddRemove"/> event.</param>
        /// <param name="FHandler">The action to perform for each item. Gives an item lifetime and the collection itemm as an argument. The lifetime is terminated when the item is removed from the collection &mdash; or when the collection lifetime is terminated (shutdown). The collection item is not null, duplicate items are not allowed.</param>
        /// <exception cref="ArgumentException"><paramref name="FHandler"/> is null.</exception>
        /// <exception cref="ArgumentException">Duplicate items in the collection were detected.</exception>
        /// <exception cref="InvalidOperationException">An item removal event was received for an item that does not have any lifetimes open for it.</exception>
        /// <exception cref="InvalidOperationException">The add-remove action is unknown.</exception>
        public static void ForEachItem<TValue>(
            [NotNull] this ICollectionEvents<TValue> thіs,
            [NotNull] Lifetime lifetime,
            [NotNull] Action<Lifetime /* item lifetime */, TValue /* item */> FHandler)
        {
            // Exactly one of the two handler slots is filled; the core method rejects a call with
            // both or neither.
            thіs.ForEachItemCore(lifetime, FHandler, null);
        }

        /// <summary>
        /// <p>Allows to perform an action for each item in the collection. Additionally, the action gets an item lifetime.</p>
        /// </summary>
        /// <typeparam name="TValue">The type of item in the collection.</typeparam>
        /// <param name="thіs">The observable collection.</param>
        /// <param name="lifetime">The lifetime of the collection itself. The action will be added to the existing items when the operation is performed, and &mdash; to the items added into the collection &mdash; when the lifetime is open. When the collection lifetime is terminated, all open per-item lifetimes are terminated as well. It is, effectively, a shortened form of the <see cref="AddRemove"/> event.</param>
        /// <param name="FHandler">The action to perform for each item. Gives an item lifetime and the collection itemm as an argument. The lifetime is terminated when the item is removed from the collection &mdash; or when the collection lifetime is terminated (shutdown). The collection item is not null, duplicate items are not allowed.</param>
        /// <exception cref="ArgumentException"><paramref name="FHandler"/> is null.</exception>
        /// <exception cref="ArgumentException">Duplicate items in the collection were detected.</exception>
        /// <exception cref="InvalidOperationException">An item removal event was received for an item that does not have any lifetimes open for it.</exception>
        /// <exception cref="InvalidOperationException">The add-remove action is unknown.</exception>
        public static void ForEachItem<TValue>(
            [NotNull] this ICollectionEvents<TValue> thіs,
            [NotNull] Lifetime lifetime,
            [NotNull] Action<Lifetime /* item lifetime */, TValue /* item */, object /* custom cookie */> FHandler)
        {
            thіs.ForEachItemCore(lifetime, null, FHandler);
        }

        /// <summary>
        /// Opens one child lifetime per item on Add and terminates it on Remove. Because items key
        /// a dictionary, equal items share one slot, which is why duplicates are rejected. Each
        /// child is defined under the outer lifetime, so terminating that lifetime ends all open
        /// item lifetimes.
        /// </summary>
        private static void ForEachItemCore<TValue>(
            [NotNull] this ICollectionEvents<TValue> thіs,
            [NotNull] Lifetime lifetime,
            [CanBeNull] Action<Lifetime /* item lifetime */, TValue /* item */> FHandlerA,
            [CanBeNull] Action<Lifetime /* item lifetime */, TValue /* item */, object /* cookie */ > FHandlerB)
        {
            if (thіs == null) throw new ArgumentNullException("thіs");
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (FHandlerA == null && FHandlerB == null) throw new ArgumentException("At least one handler must be defined.");
            if (FHandlerA != null && FHandlerB != null) throw new ArgumentException("At most one handler must be defined.");

            // Owned only by the handler closure below; it is sized by the current count, since the
            // existing items are expected to arrive as Add events when the handler is attached.
            Dictionary<TValue, LifetimeDefinition> myItemLifetimes = new Dictionary<TValue, LifetimeDefinition>(thіs.Count);
            string sLifetimeId = thіs.Id.Id + "(Per-Item ILifetime)";

            thіs.AddRemove.Advise(lifetime,
                args => {
                    switch (args.Action)
                    {
                        case AddRemove.Add:
                            // A second Add of an equal item is logged, not thrown, and gets no
                            // lifetime; its later Remove therefore ends the lifetime of the first
                            // copy.
                            if (!myItemLifetimes.ContainsKey(args.Value))
                            {
                                // Defined and stored before the handler runs, so even if the
                                // handler throws, the Remove below still finds and terminates this
                                // lifetime.
                                var definitionLifetimeItem = Lifetimes.Define(lifetime, sLifetimeId);
                                myItemLifetimes.Add(args.Value, definitionLifetimeItem);
                                // Logger.Catch keeps a failing handler from breaking the event
                                // dispatch to the other subscribers.
                                if (FHandlerA != null) Logger.Catch(() => FHandlerA(definitionLifetimeItem.Lifetime, args.Value));
                                if (FHandlerB != null) Logger.Catch(() => FHandlerB(definitionLifetimeItem.Lifetime, args.Value, args.Cookie));
                            }
                            else Logger.LogException(new InvalidOperationException("ForEachItem does not support duplicate items in the collection. This item already has a lifetime open for it."));
                            break;
                        case AddRemove.Remove:
                            LifetimeDefinition definitionLifetimeItem1;
                            if (myItemLifetimes.TryGetValue(args.Value, out definitionLifetimeItem1))
                            {
                                // The entry is removed before Terminate, so any actions run during
                                // termination already see the item as gone from the map.
                                myItemLifetimes.Remove(args.Value);
                                definitionLifetimeItem1.Terminate();
                            }
                            else Logger.LogException(new InvalidOperationException("ForEachItem has no stored lifetime for the item. Probably, something has failed when item lifetime was opened, or this item was duplicated in the collection."));
                            break;
                        default:
                            // Only Add and Remove are handled; any other action value throws from
                            // inside the event handler.
                            throw new InvalidOperationException("Unknown add-remove action");
                    }
                }
                );
        }
        #endregion // ForEachItem

        /// <summary>
        /// Adds the value to the collection within the given lifetime. The value is removed from the collection when the lifetime is terminated.
        /// </summary>
        /// <typeparam name="TValue">The type of the value in the collection.</typeparam>
        /// <param name="thіs">The observable collection.</param>
        /// <param name="lifetime">The lifetime during which the value will be present in the collection. The value is removed from the collection when the lifetime is terminated.</param>
        /// <param name="value">The value to add into the collection.</param>
        /// <param name="cookie">The cookie, if any.</param>
        public static void Add<TValue>([NotNull] this ICollectionEvents<TValue> thіs, [NotNull] Lifetime lifetime, TValue value, [Optional, CanBeNull] object cookie)
        {
            if (thіs == null) throw new ArgumentNullException("thіs");
            if (lifetime == null) throw new ArgumentNullException("lifetime");

            // The removal is scheduled only when the add reports success, so a rejected add never
            // removes an earlier equal value when the lifetime ends.
            if (thіs.Add(value, cookie))
            {
                // The same cookie is passed on removal, so a target that checks the cookie accepts
                // both calls.
                lifetime.AddAction(() => thіs.Remove(value, cookie));
            }
        }

        #region FlowInto Plain

        /// <summary>
        /// Flows this source collection into the specified target collection. The target collection is populated by items from the source collection; of the type defined by converter function or same type as the source. Modifications of the source collection are replicated to the target collection synchroniously. Modification of the target collection explicitly is not allowed.
        /// <para>Flowing is limited by the source collection lifetime. When the source collection is gone, the target collection remains (either referenced or disposable). Flowing may be limited by any lifetime, but typically it is of the same lifetime as the target collection.</para>
        /// </summary>
        /// <typeparam name="TSource">Type of item in the source collection.</typeparam>
        /// <typeparam name="TTarget">Type of item in the target collection.</typeparam>
        /// <param name="source">The source collection.</param>
        /// <param name="lifetime">The lifetime expressing how long does the flowing last. Note that the modifications are replicated to the target collection only for the duration of the source collections's lifetime. Target collection may outlive the flow.</param>
        /// <param name="target">The target collection into which the items are flown.</param>
        /// <param name="FConvert">A function to convert the item of the source collection into the type of the target collection. Can be null.</param>
        /// <param name="FFilter">A filter function applied on the source collection items to decide whether to add the item to the target collection, or not. Applied before the conversion. Can be null.</param>
        /// <param name="cookie">The custom cookie to associate with the modifications. The target collection require the timely calls <see cref="ICollection{T}.Add(TItem)">Add</see> and <see cref="ICollection{T}.Remove(TItem)">Remove</see> to to have this cookie, if any.</param>
        /// <exception cref="ArgumentNullException"> thrown if <paramref name="source"/> is null.</exception>
        /// <exception cref="ArgumentNullException"> thrown if <paramref name="lifetime"/> is null.</exception>
        /// <exception cref="ArgumentNullException"> thrown if <paramref name="target" /> is null.</exception>
        public static void FlowInto<TSource, TTarget>(
            [NotNull] this ICollectionEvents<TSource> source, [NotNull] Lifetime lifetime,
            [NotNull] ICollectionEvents<TTarget> target, [CanBeNull] Func<TSource, TTarget> FConvert = null, [CanBeNull] Func<TSource, bool> FFilter = null, [CanBeNull] object cookie = null)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (target == null) throw new ArgumentNullException("target");

            // Simplified case, we have no need in maintaining an additional mapping dictionary
            if (FConvert == null && FFilter == null)
            {
                // With no filter or converter each event is replayed as is, including its action,
                // and TSource must then be castable to TTarget through object or the cast throws.
                source.AddRemove.Advise(lifetime,
                    args =>
                        target.Modify(args.Action, (TTarget)(object)args.Value, cookie));
                return;
            }
            // Maps each admitted source item to the value it produced, so a Remove takes out
            // exactly that converted value and a filtered-out item causes no removal. Duplicate
            // source items make Add throw here.
            Dictionary<TSource, TTarget> mapConversion = new Dictionary<TSource, TTarget>();
            source.AddRemove.Advise(lifetime,
                                    args =>
                                        {
                                            var item = args.Value;
                                            if (args.IsAdding)
                                            {
                                                if (FFilter == null || FFilter(item))
                                                {
                                                    // Conversion runs once per add; the result is stored
                                                    // rather than recomputed on removal, since a
                                                    // converter may return a new instance each call.
                                                    var tvalue = FConvert != null ? FConvert(item) : (TTarget)(object)item;
                                                    mapConversion.Add(item, tvalue);
                                                    target.Add(tvalue, cookie);
                                                }
                                            }
                                            else
                                            {
                                                TTarget titem;
                                                // Items never admitted by the filter are absent from
                                                // the map, so their removals are ignored.
                                                if (mapConversion.TryGetValue(item, out titem))
                                                {
                                                    mapConversion.Remove(item);
                                                    target.Remove(titem, cookie);
                                                }
                                            }
                                        }
                );
        }
        #endregion // FlowInto Plain

        #region FlowInto List

        /// <summary>
        /// Flows this source collection into the specified target <see cref="IListEvents{T}">list</see>. The target collection is populated by items from the source collection; of the type defined by converter function or same type as the source. Modifications of the source collection are replicated to the target collection synchroniously. Modification of the target collection explicitly is not allowed.
        /// <para>Flowing is limited by the source collection lifetime. When the source collection is gone, the target collection remains (either referenced or disposable). Flowing may be limited by any lifetime, but typically it is of the same lifetime as the target collection.</para>
        /// <para>The converter function signature allows to extend the lifetime of each source item being flown.</para>
        /// </summary>
        /// <typeparam name="TSource">Type of item in the source collection.</typeparam>
        /// <typeparam name="TTarget">Type of item in the target collection.</typeparam>
        /// <param name="source">The source collection.</param>
        /// <param name="lifetime">The lifetime expressing how long does the flowing last. Note that the modifications are replicated to the target collection only for the duration of the source collections's lifetime. Target collection may outlive the flow.</param>
        /// <param name="target">The target collection into which the items are flown. This collection becomes managed and readonly.</param>
        /// <param name="FConvert">The converter function. Creates the value being flown from the source item. Can be null. The source is converted without the source items's lifetime and may additionally have an extended lifetime within which the source-item to target-item dependency remains. The lifetime is only passed into this version of converter.</param>
        /// <param name="cookie">The custom cookie to associate modifications of the source collection. The target collection require the timely calls <see cref="ICollection{T}.Add(TItem)">Add</see> and <see cref="ICollection{T}.Remove(TItem)">Remove</see> to to have this cookie, if any.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="source"/> is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="lifetime"/> is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="target"/> is null.</exception>
        public static void FlowInto<TSource, TTarget>(
            [NotNull] this IListEvents<TSource> source, [NotNull] Lifetime lifetime,
            [NotNull] IListEvents<TTarget> target, [CanBeNull] Func<TSource, TTarget> FConvert = null, [CanBeNull] object cookie = null)
        {
            FlowIntoListCore(lifetime, source, target, FConvert, null, cookie);
        }

        /// <summary>
        /// Flows this source collection into the specified target <see cref="IListEvents{T}">list</see>. The target collection is populated by items from the source collection; of the type defined by converter function or same type as the source. Modifications of the source collection are replicated to the target collection synchroniously. Modification of the target collection explicitly is not allowed.
        /// <para>Flowing is limited by the source collection lifetime. When the source collection is gone, the target collection remains (either referenced or disposable). Flowing may be limited by any lifetime, but typically it is of the same lifetime as the target collection.</para>
        /// <para>The converter function signature allows to extend the lifetime of each source item being flown.</para>
        /// </summary>
        /// <typeparam name="TSource">Type of item in the source collection.</typeparam>
        /// <typeparam name="TTarget">Type of item in the target collection.</typeparam>
        /// <param name="source">The source collection.</param>
        /// <param name="lifetime">The lifetime expressing how long does the flowing last. Note that the modifications are replicated to the target collection only for the duration of the source collections's lifetime. Target collection may outlive the flow.</param>
        /// <param name="target">The target collection into which the items are flown. This collection becomes managed and readonly.</param>
        /// <param name="FConvert">The converter function. Creates the value being flown from the source item. Can be null. The source is converted without the source items's lifetime and may additionally have an extended lifetime within which the source-item to target-item dependency remains. The lifetime delivered into the converter's function argument defines the target item dependency on corresponding source item.</param>
        /// <param name="cookie">The custom cookie to associate modifications of the source collection. The target collection require the timely calls <see cref="ICollection{T}.Add(TItem)">Add</see> and <see cref="ICollection{T}.Remove(TItem)">Remove</see> to to have this cookie, if any.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="source"/> is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="lifetime"/> is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="target"/> is null.</exception>
        public static void FlowInto<TSource, TTarget>(
            [NotNull] this IListEvents<TSource> source, [NotNull] Lifetime lifetime,
            [NotNull] IListEvents<TTarget> target, [CanBeNull] Func<Lifetime, TSource, TTarget> FConvert = null, [CanBeNull] object cookie = null)
        {
            FlowIntoListCore(lifetime, source, target, null, FConvert, cookie);
        }

        /// <summary>
        /// Flows this source collection into the specified target collection. The target collection is populated by items from the source collection; of the same type as the source. Modifications of the source collection are replicated to the target collection synchroniously. Modification of the target collection explicitly is not allowed.
        /// 
        /// Flowing is limited by the source collection lifetime. When the source collection is gone, the target collection remains (either referenced or disposable). Flowing may be limited by any lifetime, but typically it is of the same lifetime as the target collection.
        /// </summary>
        /// <typeparam name="TSource">Type of item in the source collection.</typeparam>
        /// <typeparam name="TTarget">Type of item in the target collection.</typeparam>
        /// <param name="source">The source collection.</param>
        /// <param name="lifetime">The lifetime expressing how long does the flowing last. Note that the modifications are replicated to the target collection only for the duration of the source collections's lifetime. Target collection may outlive the flow.</param>
        /// <param name="target">The target collection into which the items are flown. This collection becomes managed and readonly.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="source"/> is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="lifetime"/> is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="target"/> is null.</exception>
        public static void FlowInto<TSource, TTarget>(
            [NotNull] this IListEvents<TSource> source, [NotNull] Lifetime lifetime,
            [NotNull] IListEvents<TTarget> target)
        {
            FlowIntoListCore<TSource, TTarget>(lifetime, source, target, null, null, null);
        }

        /// <summary>
        /// Flows this source collection into the specified target <see cref="IListEvents{T}">list</see>. The target collection is populated by items from the source collection; of the type defined by converter function or same type as the source. Modifications of the source collection are replicated to the target collection synchroniously. Modification of the target collection explicitly is not allowed.
        /// <para>Flowing is limited by the source collection lifetime. When the source collection is gone, the target collection remains (either referenced or disposable). Flowing may be limited by any lifetime, but typically it is of the same lifetime as the target collection.</para>
        /// <para>At most one of the two converters may be provided.</para>
        /// </summary>
        /// <typeparam name="TSource">Type of item in the source collection.</typeparam>
        /// <typeparam name="TTarget">Type of item in the target collection.</typeparam>
        /// <param name="lifetime">The lifetime expressing how long does the flowing last. Note that the modifications are replicated to the target collection only for the duration of the source collections's lifetime. Target collection may outlive the flow.</param>
        /// <param name="source">The source collection.</param>
        /// <param name="target">The target collection into which the items are flown. This collection becomes managed and readonly.</param>
        /// <param name="FConvert">The converter function. Creates the value being flown from the source item. Can be null.The source is converted without the source items's lifetime and may additionally have an extended lifetime within which the source-item to target-item dependency remains.</param>
        /// <param name="FLifeConvert">The converter function. Creates the value being flown from the source item. Can be null. The source is converted without the source items's lifetime and may additionally have an extended lifetime within which the source-item to target-item dependency remains. The lifetime delivered into the converter's function argument defines the target item dependency on corresponding source item.</param>
        /// <param name="cookie">The custom cookie to associate modifications of the source collection. The target collection require the timely calls <see cref="ICollection{T}.Add(TItem)">Add</see> and <see cref="ICollection{T}.Remove(TItem)">Remove</see> to to have this cookie, if any.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="source"/> is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="lifetime"/> is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="target"/> is null.</exception>
        /// <exception cref="ArgumentException">Thrown if both converter functions are not null.</exception>
        private static void FlowIntoListCore<TSource, TTarget>(
            [NotNull] Lifetime lifetime, [NotNull] IListEvents<TSource> source,
            [NotNull] IListEvents<TTarget> target, [CanBeNull] Func<TSource, TTarget> FConvert = null, [CanBeNull] Func<Lifetime, TSource, TTarget> FLifeConvert = null, [CanBeNull] object cookie = null)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (target == null) throw new ArgumentNullException("target");
            // Target indexes must line up with source indexes one to one, which only holds if the
            // target starts empty.
            if (!target.IsEmpty()) throw new ArgumentException("The target list must be empty when this flow is established.", "target");

            // Dependent validator to keep list read-only
            if (FConvert != null && FLifeConvert != null) throw new ArgumentException("Ambiguous converter function. At most one converter function can be assigned at a time.");
            // With no cookie, and also for the Missing.Value passed to an omitted Optional
            // argument, a readonly token is made and used as the cookie. The validator then
            // accepts only modifications carrying that token, which keeps the target readonly for
            // everyone but this flow.
            if (cookie == null || ReferenceEquals(cookie, Missing.Value))
            {
                var rotoken = new StandardPreconditions.ReadonlyToken("The target list must not be modified manually when it's being projected from the source list.");
                cookie = rotoken;
                CollectionValidator.CreateReadonlyValidator(target, lifetime, rotoken);
            }

            // Handle differences
            if (FLifeConvert != null)
            {
                // Parallel to the source list: definitions[i] is the lifetime of the target item
                // at index i, so inserts and removals must use the same index as the event.
                List<LifetimeDefinition> definitions = new List<LifetimeDefinition>();
                source.AddRemove.Advise(lifetime, args =>
                {
                    // On removal the target item stays default, since Modify removes by index; on
                    // add a failed converter also leaves default, which is then inserted.
                    TTarget targetItem = default(TTarget);
                    if (args.IsAdding)
                    {
                        // Each item lifetime is a child of the flow lifetime, so stopping the flow
                        // ends every item lifetime too.
                        var definition = Lifetimes.Define(lifetime);
                        // Inserted before the converter runs, so the list stays aligned with the
                        // source even if the converter throws.
                        definitions.Insert(args.Index, definition);
                        Logger.Catch(() => targetItem = FLifeConvert(definition.Lifetime, args.Value));
                    }
                    else
                    {
                        // An out-of-range index is logged first, then the indexer below throws
                        // anyway.
                        if (args.Index >= definitions.Count)
                            Logger.LogException(new InvalidOperationException("Consistency failure: the modification index does not fall within the definitions list."));

                        // The item lifetime is terminated before the target item is removed by
                        // Modify at the end of the handler.
                        definitions[args.Index].Terminate();
                        definitions.RemoveAt(args.Index);
                    }
                    target.Modify(args.Action, targetItem, args.Index, cookie);
                }
                    );
            }
            else
            {
                // The converter is passed as a factory, so Modify may call it only when adding and
                // skip it on removals.
                if (FConvert != null) source.AddRemove.Advise(lifetime,
                        args =>
                            target.Modify(args.Action, () => FConvert(args.Value), args.Index, cookie));
                else source.AddRemove.Advise(lifetime,
                        args =>
                            target.Modify(args.Action, (TTarget)(object)args.Value, args.Index, cookie));
            }
        }

        #endregion // FlowInto List

        /// <summary>
        /// Adds a per-item dispose within every item presence lifetime.
        /// </summary>
        /// <typeparam name="TValue">The type of items.</typeparam>
        /// <param name="thіs">The collection being observed.</param>
        /// <param name="lifetime">The lifetime.</param>
        /// <exception cref="ArgumentNullException"><paramref name="thіs"/> or <paramref name="lifetime"/> are null.</exception>
        public static void DisposeEachItem<TValue>([NotNull] this ICollectionEvents<TValue> thіs, [NotNull] Lifetime lifetime)
            where TValue : IDisposable
        {
            if (thіs == null) throw new ArgumentNullException("thіs");
            if (lifetime == null) throw new ArgumentNullException("lifetime");

            // Null items get no dispose. Each item is disposed when it leaves the collection or
            // when the lifetime ends, whichever comes first.
            thіs.ForEachItem(lifetime, (lifetimeValue, item) => {if (item != null) lifetimeValue.AddDispose(item);});
        }

        #region FlowIntoGuarded_NoReplay

        /// <summary>
        /// <p>Flows changes <strong>from</strong> the source collection <strong>into</strong> the target collection with a guard against reentrancy problems. Changes made into the target collection do not cause the flow back into the source collection.</p>
        /// </summary>
        /// <param name="source">The source collection from which the modifications are observed.</param>
        /// <param name="lifetime">The lifetime of the flowing process. When this lifetime is terminated, the process is stopped.</param>
        /// <param name="target">The target collection into which the modifications are replicated.</param>
        /// <param name="reega">The reentrancy guard.</param>
        /// <param name="bReplicateInitialValuesImmediately">Pass true to replicate the source collection into the target immediately, as an initial value. Pass false to wait for the next source collection modification.</param>
        /// <param name="token">The custom token. All modifications executed by the flowing will have this token.</param>
        public static void FlowIntoGuarded_NoReplay<TValue>(
            [NotNull] this ICollectionEvents<TValue> source, Lifetime lifetime, [NotNull] ICollectionEvents<TValue> target,
            [NotNull] ReentrancyGuard reega, bool bReplicateInitialValuesImmediately, [Optional, CanBeNull] object token)
        {
            // AssertGuarded checks the context when replication runs; ExecuteOrQueue runs it now,
            // or queues it when the guard is busy.
            source.FlowIntoGrouped_NoReplay(lifetime, target, reega.AssertGuarded,
                                            F => reega.ExecuteOrQueue(lifetime, "Collection::FlowIntoGuarded", F),
                                            bReplicateInitialValuesImmediately, token);
        }

        /// <summary>
        /// <p>Flows changes <strong>from</strong> the source collection <strong>into</strong> the target collection with a delayed update. Changes made into the target collection do not cause the flow back into the source collection.</p>
        /// </summary>
        /// <param name="source">The source collection from which the modifications are observed.</param>
        /// <param name="lifetime">The lifetime of the flowing process. When this lifetime is terminated, the process is stopped.</param>
        /// <param name="target">The target collection into which the modifications are replicated.</param>
        /// <param name="gehost">The <see cref="GroupingEventHost"/> serving as the host dispatcher for the grouped event.</param>
        /// <param name="delay">The delay of the event within the host.</param>
        /// <param name="bReplicateInitialValuesImmediately">Pass true to replicate the source collection into the target immediately, as an initial value. Pass false to wait for the next source collection modification.</param>
        /// <param name="token">The custom token. All modifications executed by the flowing will have this token.</param>
        public static void FlowIntoGrouped_NoReplay<TValue>(
            [NotNull] this ICollectionEvents<TValue> source, Lifetime lifetime, [NotNull] ICollectionEvents<TValue> target,
            [NotNull] GroupingEventHost gehost, TimeSpan delay, bool bReplicateInitialValuesImmediately, [Optional, CanBeNull] object token)
        {
            // A host without a reentrancy guard gets a no-op assert; replication is queued on the
            // host after the given delay.
            source.FlowIntoGrouped_NoReplay(lifetime, target,
                                            gehost.ReentrancyGuard != null ? gehost.ReentrancyGuard.AssertGuarded : EmptyAction.Instance,
                                            F => gehost.QueueAtShort(lifetime, "Collection::FlowIntoGrouped", delay, F),
                                            bReplicateInitialValuesImmediately, token);
        }

        /// <summary>
        /// <p>Flows changes <strong>from</strong> the source collection <strong>into</strong> the target collection. The actual modification may be grouped and happen after some delay. Changes made into the target collection do not cause the flow back into the source collection.</p>
        /// </summary>
        /// <param name="source">The source collection from which the modifications are observed.</param>
        /// <param name="lifetime">The lifetime of the flowing process. When this lifetime is terminated, the process is stopped.</param>
        /// <param name="target">The target collection into which the modifications are replicated.</param>
        /// <param name="FAssertCanExecuteNow">The assert action allowing to check the current context before the flowing is started.</param>
        /// <param name="FExecuteGrouped">The grouping method choice.</param>
        /// <param name="bReplicateInitialValuesImmediately">Pass true to replicate the source collection into the target immediately, as an initial value. Pass false to wait for the next source collection modification.</param>
        /// <param name="token">The custom token. All modifications executed by the flowing will have this token.</param>
        public static void FlowIntoGrouped_NoReplay<TValue>(
            [NotNull] this ICollectionEvents<TValue> source, Lifetime lifetime, [NotNull] ICollectionEvents<TValue> target,
            [NotNull] Action FAssertCanExecuteNow, [NotNull] Action<Action> FExecuteGrouped,
            bool bReplicateInitialValuesImmediately, [Optional, CanBeNull] object token)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (target == null) throw new ArgumentNullException("target");
            if (FAssertCanExecuteNow == null) throw new ArgumentNullException("FAssertCanExecuteNow");
            if (FExecuteGrouped == null) throw new ArgumentNullException("FExecuteGrouped");

            // Track pending anti-flow activity to eliminate multiple anti-flows in parallel
            bool isPendingReplication = false;
            Action FReplicate = () => {
                                          // Cleared first, so a source change made during this
                                          // pass queues another pass instead of being lost.
                                          isPendingReplication = false;
                                          FAssertCanExecuteNow();
                                          // Replication compares whole contents rather than
                                          // replaying events, so the target ends equal to the
                                          // source as a set; Except drops duplicates, so one item
                                          // appearing twice counts once. Both lists are taken
                                          // before any change so the target is not edited while it
                                          // is enumerated.
                                          var removed = target.Except(source).ToList();
                                          var added = source.Except(target).ToList();
                                          // Removals go first, then additions, all with the given
                                          // token.
                                          removed.ForEach(item => target.Remove(item, token));
                                          added.ForEach(item => target.Add(item, token));
                                      };
            if (bReplicateInitialValuesImmediately) FReplicate();

            source.AddRemove.Advise(lifetime, 
                () => 
                    {
                        if (isPendingReplication) return;
                        // After the flow lifetime ends no new replication is queued.
                        if (lifetime.IsTerminated) return;
                        isPendingReplication = true;
                        FExecuteGrouped(FReplicate);
                    });
        }
        #endregion // FlowIntoGuarded_NoReplay

        #region FlowIntoSorted, OrderByLive
        /// <summary>
        /// Flows the source collection into the target <see cref="IListEvents{T}">list</see>, sorted as specified by the comparer.
        /// </summary>
        /// <typeparam name="TItem">The type of item in both collections.</typeparam>
        /// <param name="source">The source collection. Must not be null.</param>
        /// <param name="lifetime">The source lifetime. When it's gone, the flow is stoppped, and the target is cleared.</param>
        /// <param name="target">The target <see cref="IListEvents{T}">list</see>.</param>
        /// <param name="comparer">The comparer which maintains the target collection sorted order.</param>
        /// <exception cref="ArgumentNullException"><paramref name="source"/>, <paramref name="lifetime"/>, <paramref name="target"/>, or <paramref name="comparer"/> are null.</exception>
        public static void FlowIntoSorted<TItem>([NotNull] this ICollectionEvents<TItem> source,
                                                 [NotNull] Lifetime lifetime,
                                                 [NotNull] IListEvents<TItem> target,
                                                 [NotNull] IComparer<TItem> comparer)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (target == null) throw new ArgumentNullException("target");
            if (comparer == null) throw new ArgumentNullException("comparer");

            // Clear the target both when the flow starts and when the source lifetime is gone
            lifetime.AddBracket(
                () => target.Clear(),
                () => target.Clear());

            // Initial content
            source.ToList().With(ar => ar.Sort(comparer)).With(
                arSorted => target.AddRange(arSorted));

            // Maintain the collection state
            source.AddRemove.Advise(lifetime, 
                args =>
                    {
                        // Acknowledge events do not change content and would otherwise insert the
                        // item a second time.
                        if (args.IsAcknowledging) return;
                        var item = args.Value;
                        // Requires the target to stay sorted by this comparer; anything else
                        // editing the target makes the search unreliable.
                        var indexBinarySearchResult = target.BinarySearch(item, comparer);
                        // Inserts at the first index not below the item, or at Count if all are
                        // smaller; for example, adding 5 to [1, 4, 7] inserts at index 2.
                        if (args.IsAdding) target.Insert(indexBinarySearchResult.NearestIndexNotBelowTargetOrCount, item);
                        // A removal with no hit is ignored; with items equal by the comparer, the
                        // removed entry is whichever one the search hit.
                        if (args.IsRemoving && indexBinarySearchResult.IsHit) target.RemoveAt(indexBinarySearchResult.HitIndex);
                    }
                    );
        }

        /// <summary>
        /// Flows the source collection into the target <see cref="IListEvents{T}">list</see>, sorted as specified by the comparer, the list is returned as a result.
        /// </summary>
        /// <typeparam name="TItem">The type of item in both collections.</typeparam>
        /// <param name="thіs">The source collection. Must not be null.</param>
        /// <param name="lifetime">The source lifetime. When it's gone, the flow is stoppped, and the target is cleared.</param>
        /// <param name="comparer">The comparer which maintains the target collection sorted order.</param>
        /// <exception cref="ArgumentNullException"><paramref name="thіs"/>, <paramref name="lifetime"/> or <paramref name="comparer"/> are null.</exception>
        [NotNull]
        public static IListEvents<TItem> OrderByLive<TItem>([NotNull] this ICollectionEvents<TItem> thіs, [NotNull] Lifetime lifetime, [NotNull] IComparer<TItem> comparer)
        {
            if (thіs == null) throw new ArgumentNullException("thіs");
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (comparer == null) throw new ArgumentNullException("comparer");

            // The returned list lives in the same lifetime as the flow, so it is cleared and ends
            // together with it.
            return new ListEvents<TItem>(lifetime, ((string)thіs.Id) + ".OrderByLive")
                .With(list => thіs.FlowIntoSorted(lifetime, list, comparer));
        }

        #endregion // FlowIntoSorted, OrderByLive

        /// <summary>
        /// Provides a lifetime for presence of the item in the collection.
        /// </summary>
        /// <typeparam name="TItem">The type of item in the collection.</typeparam>
        /// <param name="thіs">The source collection.</param>
        /// <param name="lifetime">The parent lifetime.</param>
        /// <param name="item">The item in the collection.</param>
        /// <returns>The item presence lifetime.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="item"/> is not present in the collection.</exception>
        [NotNull]
        public static Lifetime GetLifetimeOfItem<TItem>([NotNull] this ICollectionEvents<TItem> thіs, Lifetime lifetime, TItem item)
        {
            // Only an item already present can get a presence lifetime; otherwise no Remove would
            // ever end it.
            if (!thіs.Contains(item))
            {
                var ax = new ArgumentOutOfRangeException("item", item, "Cannot create the item presence lifetime because the item is not present in the collection.");
                throw ax;
            }

            // The subscription is bound to the item lifetime itself, so it is dropped as soon as
            // the item lifetime ends. The first removal of an item equal to this one ends it, and
            // so does ending the parent lifetime.
            return Lifetimes.Define(lifetime, null, (definitionLifetimeItem, lifetimeItem) => thіs.AddRemove.Advise(lifetimeItem, 
                args => {
                           if (args.IsRemoving && Equals(args.Value, item)) definitionLifetimeItem.Terminate();
                        })).Lifetime;
        }
    }
}
