/*
 * Provides a live settings store bound to a context. It follows which storage mount points apply
 * to that context and hands out properties that mirror stored values in both directions. Mount
 * data comes from ContextBoundMountsInfoLiveOnContextRange, which recomputes the set from a
 * context range whenever the store's mount points change, or from ContextBoundMountsInfoLive,
 * which wraps an existing list and property. Both cache an immutable snapshot that is cleared on
 * change and rebuilt lazily with a compare-exchange. Change notifications from the sink go to
 * ValuePropertiesSupport, which fans them out to per-thread holders that re-read affected values
 * on their own dispatcher. Shutdown runs through a child lifetime terminated under a write lock,
 * so work done under the read lock sees the lifetime either alive throughout or already ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Application.Settings.Storage;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Diff;

namespace JetBrains.Application.Settings.Store.Implementation
{
  /// <summary>
  /// Adds change signals, a live mount list and two-way value properties to the transient store;
  /// every subscription made here ends with the lifetime passed to the constructor.
  /// </summary>
  public class ContextBoundSettingsStoreLive : ContextBoundSettingsStoreTransient, IContextBoundSettingsStoreLive
  {
    public ContextBoundSettingsStoreLive([NotNull] Lifetime lifetime, [NotNull] ISettingsStore store, [NotNull] IContextBoundMountsInfoLive mountsinfo, BindToContextFlags flags, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] SettingsStoreChangeSink changes, [NotNull] ISettingsChangeDispatch changedispatch, [NotNull] ILogger logger)
      : base(lifetime, store, mountsinfo, flags, transaction, changedispatch, logger)
    {
      // These checks run only after the base constructor has already received the same arguments.
      if (mountsinfo == null)
        throw new ArgumentNullException("mountsinfo");
      if (changes == null)
        throw new ArgumentNullException("changes");
      myLifetime = lifetime;
      // The change client is tied to this context's live mount list; its Changed signal is
      // republished through ISettingsChangedEventSource.Changed and also drives the value
      // properties.
      myChangesClient = changes.RegisterClientForMountsLive(lifetime, mountsinfo.MountsLive);
      // The support object must exist before the advice on the next line, because that handler
      // calls into it.
      myValuePropertiesSupport = new ValuePropertiesSupport(lifetime, this, logger);
      myChangesClient.Changed.Advise(lifetime, args => myValuePropertiesSupport.ExecuteChange(args));
      myInvolvedMountPointsLive = mountsinfo.MountsLive;
    }

    /// <summary>
    /// The returned property comes from the holder for the calling thread, so callers asking for
    /// the same entry and indices on one thread share one property.
    /// </summary>
    IProperty<TValue> IContextBoundSettingsStoreLive.GetValueProperty<TValue>(Lifetime lifetime, SettingsScalarEntry entry, IDictionary<SettingsKey, object> keyIndices)
    {
      return myValuePropertiesSupport.GetValueProperty<TValue>(lifetime, entry, keyIndices);
    }

    ISignal<SettingsStoreChangeArgs> ISettingsChangedEventSource.Changed
    {
      get { return myChangesClient.Changed; }
    }

    IListEvents<ISettingsStorageMountPoint> IContextBoundSettingsStoreLive.InvolvedMountPointsLive
    {
      get { return myInvolvedMountPointsLive; }
    }

    private readonly Lifetime myLifetime;

    /// <summary>
    /// Timeout used for every read and write lock that guards termination of the synchronized
    /// lifetimes in this file.
    /// </summary>
    internal static readonly TimeSpan myTimeoutSyncLock = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Computes the mounts for a context range from the store and keeps an observable copy,
    /// MountsLive, in step with the store's mount points.
    /// </summary>
    internal class ContextBoundMountsInfoLiveOnContextRange : IContextBoundMountsInfoLive
    {
      public ContextBoundMountsInfoLiveOnContextRange([NotNull] Lifetime lifetimeUnsynchronized, [NotNull] ContextRange range, [NotNull] ISettingsStore store, BindToContextFlags flags, [NotNull] ILogger logger, [NotNull] ISettingsChangeDispatch changeDispatch)
      {
        if (lifetimeUnsynchronized == null) throw new ArgumentNullException("lifetimeUnsynchronized");
        if (range == null) throw new ArgumentNullException("range");
        if (store == null) throw new ArgumentNullException("store");
        if (logger == null) throw new ArgumentNullException("logger");
        if (changeDispatch == null) throw new ArgumentNullException("changeDispatch");
        // The "Synchronized" child lifetime is terminated only while the write lock is held, so
        // GetCurrentSnapshot, which works under the read lock, never sees termination halfway
        // through building a snapshot.
        var lifetimeDefinition = lifetimeUnsynchronized.Define("Synchronized");
        lifetimeUnsynchronized.AddAction(() =>
        {
          using (myLockSyncLifetime.UsingWriteLock(myTimeoutSyncLock))
          {
            lifetimeDefinition.Terminate();
          }
        });
        myLifetime = lifetimeDefinition.Lifetime;
        myRange = range;
        myStore = store;
        myLogger = logger;
        myFlags = flags;
        // MountsLive starts empty and is filled by the OnMountSetChangeDispatched call at the end
        // of this constructor.
        myMountsLive = new ListEvents<ISettingsStorageMountPoint>(myLifetime, "MountsLive", new List<ISettingsStorageMountPoint>(), false, logger);
        // The returned delegate requests a later run of OnMountSetChangeDispatched through the
        // change dispatch.
        var fDispatchRequested = changeDispatch.RegisterForDispatch(myLifetime, OnMountSetChangeDispatched);
        store.MountPoints.MountPoints.AddRemove.Advise(myLifetime, args =>
        {
          // Acknowledging notifications are skipped; for real adds or removes the snapshot is
          // dropped first, so the dispatched update recomputes it.
          if (args.IsAcknowledging)
            return;
          myCurrentSnapshot = null;
          fDispatchRequested();
        });
        // Fills MountsLive with the initial mount set before the constructor returns.
        OnMountSetChangeDispatched();
      }

      /// <summary>
      /// Edits MountsLive in place toward the current snapshot instead of replacing it, so
      /// subscribers get individual removes and inserts.
      /// </summary>
      private void OnMountSetChangeDispatched()
      {
        using (myLockUpdateMountsLiveList.Push())
        {
          var arMountsNew = GetCurrentSnapshot().A;
          // Items match only when they are the same mount point object.
          var diff = Diff.Calc(myMountsLive.Count, arMountsNew.Length, (was, now) => ReferenceEquals(myMountsLive[was], arMountsNew[now]));
          // Fragments are applied from last to first, so edits at later offsets never shift the
          // RangeOld.StartOffset of fragments still to be applied.
          for (int i = diff.Count - 1; i >= 0; i--)
          {
            switch (diff[i].Type)
            {
              case DiffFragmentType.NoChange:
                break;
              case DiffFragmentType.Removed:
              case DiffFragmentType.Added:
              case DiffFragmentType.Changed:
                // Old items are removed one by one at the same start offset; for example, if a
                // fragment at offset 1 replaces one old item with one new one, the item at 1 is
                // removed, then the new one is inserted at 1.
                for (int toRemove = diff[i].RangeOld.Length - 1; toRemove >= 0; toRemove--)
                  myMountsLive.RemoveAt(diff[i].RangeOld.StartOffset);
                // New items are inserted at one offset walking backwards, so each insert pushes
                // the later one right; for a new range [x, y] at offset 2, y goes in at 2, then x
                // at 2, giving x, y.
                for (int toAdd = diff[i].RangeNew.Length - 1; toAdd >= 0; toAdd--)
                  myMountsLive.Insert(diff[i].RangeOld.StartOffset, arMountsNew[diff[i].RangeNew.StartOffset + toAdd]);
                break;
              default:
                throw new ArgumentOutOfRangeException();
            }
          }
        }
      }

      ISettingsStorageMountPoint[] ContextBoundSettingsStoreTransient.IContextBoundMountsInfo.Mounts
      {
        get { return GetCurrentSnapshot().A; }
      }
      ISettingsStorageMountPoint ContextBoundSettingsStoreTransient.IContextBoundMountsInfo.LastWideMount
      {
        get { return GetCurrentSnapshot().B; }
      }

      /// <summary>
      /// Both outputs come from one snapshot, so they always agree with each other; reading Mounts
      /// and LastWideMount separately could mix two snapshots.
      /// </summary>
      void ContextBoundSettingsStoreTransient.IContextBoundMountsInfo.GetDataSync(out ISettingsStorageMountPoint[] mounts, out ISettingsStorageMountPoint mountLastWide)
      {
        var snap = GetCurrentSnapshot();
        mounts = snap.A;
        mountLastWide = snap.B;
      }

      IListEvents<ISettingsStorageMountPoint> IContextBoundMountsInfoLive.MountsLive
      {
        get { return myMountsLive; }
      }

      [NotNull]
      private JetTuple<ISettingsStorageMountPoint[], ISettingsStorageMountPoint> GetCurrentSnapshot()
      {
        var snapOld = myCurrentSnapshot;
        if (snapOld == null)
        {
          JetTuple<ISettingsStorageMountPoint[], ISettingsStorageMountPoint> snapNew;
          do
          {
            snapOld = myCurrentSnapshot;
            using (myLockSyncLifetime.UsingReadLock())
            {
              // After termination the snapshot is an empty array with no last wide mount, and the
              // store is not queried.
              if (myLifetime.IsTerminated)
              {
                snapNew = JetTuple.Of(EmptyArray.GetInstance<ISettingsStorageMountPoint>(), default(ISettingsStorageMountPoint));
              }
              else
              {
                ContextBoundMountsInfoTransient.FromContextRangeCore(myRange, myStore, myFlags, true, myLogger, out var m, out var mlw);
                snapNew = JetTuple.Of(m, mlw);
              }
            }
          }
          while (Interlocked.CompareExchange(ref myCurrentSnapshot, snapNew, snapOld) != snapOld);
          return snapNew;
        }
        // This returns the local snapshot rather than reading the field again, so an invalidation
        // landing after the read cannot make it return null.
        return snapOld;
      }

      private readonly Lifetime myLifetime;
      private readonly ContextRange myRange;
      private readonly ISettingsStore myStore;
      /// <summary>
      /// Null means stale; the mount-change handler sets it to null and GetCurrentSnapshot fills it
      /// again.
      /// </summary>
      private JetTuple<ISettingsStorageMountPoint[], ISettingsStorageMountPoint> myCurrentSnapshot;
      private readonly BindToContextFlags myFlags;
      private readonly ILogger myLogger;
      private readonly IListEvents<ISettingsStorageMountPoint> myMountsLive;
      /// <summary>
      /// Read lock for snapshot building; the write lock is taken only when the synchronized
      /// lifetime is terminated.
      /// </summary>
      private readonly ReaderWriterLockSlim myLockSyncLifetime = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
      /// <summary>
      /// Stops two OnMountSetChangeDispatched runs from applying diffs to MountsLive at the same
      /// time.
      /// </summary>
      private readonly SpinWaitLockRef myLockUpdateMountsLiveList = new SpinWaitLockRef();
    }

    /// <summary>
    /// Adapts an existing mount list and last-wide-mount property; the constructor clears the
    /// cached snapshot on any non-acknowledging change of either, and the next read rebuilds it.
    /// </summary>
    public class ContextBoundMountsInfoLive : IContextBoundMountsInfoLive
    {
      public ContextBoundMountsInfoLive([NotNull] Lifetime lifetime, [NotNull] IListEvents<ISettingsStorageMountPoint> mounts, [NotNull] IProperty<ISettingsStorageMountPoint> lastWideMount)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (mounts == null) throw new ArgumentNullException("mounts");
        if (lastWideMount == null) throw new ArgumentNullException("lastWideMount");
        myMounts = mounts;
        myLastWideMount = lastWideMount;
        (myMounts.AddRemove).Advise_NoAcknowledgement(lifetime, () => myCurrentSnapshot = null);
        (myLastWideMount.Change).Advise_NoAcknowledgement(lifetime, () => myCurrentSnapshot = null);
      }

      ISettingsStorageMountPoint[] ContextBoundSettingsStoreTransient.IContextBoundMountsInfo.Mounts
      {
        get { return GetCurrentSnapshot().A; }
      }
      ISettingsStorageMountPoint ContextBoundSettingsStoreTransient.IContextBoundMountsInfo.LastWideMount
      {
        get { return GetCurrentSnapshot().B; }
      }

      IListEvents<ISettingsStorageMountPoint> IContextBoundMountsInfoLive.MountsLive
      {
        get { return myMounts; }
      }

      void ContextBoundSettingsStoreTransient.IContextBoundMountsInfo.GetDataSync(out ISettingsStorageMountPoint[] mounts, out ISettingsStorageMountPoint mountLastWide)
      {
        var snap = GetCurrentSnapshot();
        mounts = snap.A;
        mountLastWide = snap.B;
      }

      [NotNull]
      private JetTuple<ISettingsStorageMountPoint[], ISettingsStorageMountPoint> GetCurrentSnapshot()
      {
        // Same lazy compare-exchange pattern as in the range-based class, without a lifetime
        // check; ToArray copies the list into the snapshot.
        var snapOld = myCurrentSnapshot;
        if (snapOld == null)
        {
          JetTuple<ISettingsStorageMountPoint[], ISettingsStorageMountPoint> snapNew;
          do
          {
            snapOld = myCurrentSnapshot;
            snapNew = JetTuple.Of(myMounts.ToArray(), myLastWideMount.Value);
          }
          while (Interlocked.CompareExchange(ref myCurrentSnapshot, snapNew, snapOld) != snapOld);
          return snapNew;
        }
        return snapOld;
      }

      private readonly IListEvents<ISettingsStorageMountPoint> myMounts;
      private readonly IProperty<ISettingsStorageMountPoint> myLastWideMount;
      private JetTuple<ISettingsStorageMountPoint[], ISettingsStorageMountPoint> myCurrentSnapshot;
    }

    /// <summary>
    /// Change client whose signal feeds both the Changed event and the value properties.
    /// </summary>
    private readonly SettingsStoreChangeSink.ClientInfo myChangesClient;

    private readonly IListEvents<ISettingsStorageMountPoint> myInvolvedMountPointsLive;

    /// <summary>
    /// Adds the observable mount list to the snapshot-based mount info.
    /// </summary>
    public interface IContextBoundMountsInfoLive : ContextBoundSettingsStoreTransient.IContextBoundMountsInfo
    {
      IListEvents<ISettingsStorageMountPoint> MountsLive { get; }
    }

    #region ValuePropertiesSupport

    private readonly ValuePropertiesSupport myValuePropertiesSupport;

    /// <summary>
    /// Keeps one ValuePropertiesSupportThread per calling thread and routes store changes to all of
    /// them.
    /// </summary>
    private class ValuePropertiesSupport
    {
      public ValuePropertiesSupport([NotNull] Lifetime lifetime, [NotNull] IContextBoundSettingsStore store, [NotNull] ILogger logger)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (store == null) throw new ArgumentNullException("store");
        if (logger == null) throw new ArgumentNullException("logger");
        myStore = store;
        myLogger = logger;
        // Same pattern as the mounts class: termination waits for the write lock, so
        // GetValueProperty and ExecuteChange, which hold the read lock, never run while it ends.
        var lifetimeDefinition = lifetime.Define("ValuePropertiesSupportSynchronizedLifetime");
        lifetime.AddAction(() => { using (myLockSynchronizeShutdown.UsingWriteLock(myTimeoutSyncLock)) { lifetimeDefinition.Terminate(); } });
        myLifetime = lifetimeDefinition.Lifetime;
      }

      public IProperty<TValue> GetValueProperty<TValue>([NotNull] Lifetime lifetime, [NotNull] SettingsScalarEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
      {
        using (myLockSynchronizeShutdown.UsingReadLock(myTimeoutSyncLock))
        {
          // Requests that arrive after shutdown are rejected here.
          LifetimeEx.AssertIsAlive(myLifetime);
          return GetThread(Thread.CurrentThread).GetValueProperty<TValue>(lifetime, entry, keyIndices);
        }
      }

      [NotNull]
      private ValuePropertiesSupportThread GetThread([NotNull] Thread thread)
      {
        if (thread == null) throw new ArgumentNullException("thread");
        // The spin lock guards myPerThread; the holder is created on the requesting thread, as its
        // constructor expects.
        using (myLockThreadList.Push())
          return myPerThread.GetOrCreateValue(thread, () => new ValuePropertiesSupportThread(myLifetime, thread, myStore, myLockSynchronizeShutdown, myLogger));
      }

      public void ExecuteChange(SettingsStoreChangeArgs args)
      {
        // Holders are copied under the spin lock, so the loop below runs without it and other
        // threads can still register.
        var snapshot = default(List<ValuePropertiesSupportThread>);
        using (myLockThreadList.Push())
          snapshot = myPerThread.Values.ToList();
        using (myLockSynchronizeShutdown.UsingReadLock(myTimeoutSyncLock))
        {
          if (myLifetime.IsTerminated)
            return;
          foreach (var thread in snapshot)
          {
            // Each holder's failure is logged separately, so one failing thread does not stop the
            // others.
            myLogger.CatchAsAlgorithmError(() => thread.ExecuteChange(args));
          }
        }
      }

      /// <summary>
      /// Owns the value properties of one thread, keyed by storage key in myActiveProperties, and
      /// captures that thread's dispatcher when it is constructed.
      /// </summary>
      private class ValuePropertiesSupportThread
      {
        public ValuePropertiesSupportThread([NotNull] Lifetime lifetime, [NotNull] Thread thread, [NotNull] IContextBoundSettingsStore store, [NotNull] ReaderWriterLockSlim lockSynchronizeShutdown, [NotNull] ILogger logger)
        {
          if (lifetime == null) throw new ArgumentNullException("lifetime");
          if (thread == null) throw new ArgumentNullException("thread");
          if (store == null) throw new ArgumentNullException("store");
          if (lockSynchronizeShutdown == null) throw new ArgumentNullException("lockSynchronizeShutdown");
          if (logger == null) throw new ArgumentNullException("logger");
          // Creation on the wrong thread is logged as an assertion, not thrown, and construction
          // goes on.
          if (!ReferenceEquals(thread, Thread.CurrentThread))
          {
            var exception = new InvalidOperationException("Can only be created on the owning thread.");
            logger.LogAssertion(exception, null);
          }
          myLifetime = lifetime;
          myStore = store;
          myLockSynchronizeShutdown = lockSynchronizeShutdown;
          myLogger = logger;
        }

        [NotNull]
        public IProperty<TValue> GetValueProperty<TValue>([NotNull] Lifetime lifetime, [NotNull] SettingsScalarEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
        {
          if (lifetime == null) throw new ArgumentNullException("lifetime");
          if (entry == null) throw new ArgumentNullException("entry");
          if (!Dispatcher.CheckAccess())
            myLogger.LogAssertion(new ThreadAccessException(Dispatcher.Thread), null);

          // The key is the parent path, then the entry's component, then EntryValueComponent; the
          // same entry and indices give the same key, which is what lets callers share a property.
          KeyPathComponents storagekey = new KeyPathComponents(new List<KeyPathComponent>());
          StoreToStorageTranslation.FillKeyPathComponents(storagekey, entry.Parent, keyIndices, myLogger, null);
          StoreToStorageTranslation.AppendEntryKeyPathComponent(storagekey, entry, null, keyIndices, myLogger);
          storagekey.Components.Add(StoreToStorageTranslation.Metadata.AsPathComponent.EntryValueComponent);
          ValueProperty property;
          using (myLock.Push())
          {
            // An existing property with this storage key is reused; a new one is created only if
            // none is found.
            property = BinarySearchUtil.GetOrCreateValue(myActiveProperties, storagekey, ValueProperty.FGetItemKey, () => GetValueProperty_Create<TValue>(entry, keyIndices, storagekey));
            // Each caller's lifetime is attached, and the property lives until all attached
            // lifetimes have ended.
            myLogger.CatchAsAlgorithmError(() => property.AttachToLifetime(lifetime));

            // Cast throws if the property already stored for this key was created with a different
            // TValue.
            return property.Cast<TValue>().Property;
          }
        }

        [NotNull]
        private ValueProperty<TValue> GetValueProperty_Create<TValue>([NotNull] SettingsScalarEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [NotNull] KeyPathComponents sStorageKey)
        {
          if (!Dispatcher.CheckAccess())
            myLogger.LogAssertion(new ThreadAccessException(Dispatcher.Thread), null);

          ValueProperty<TValue> property = null;

          // The property is built inside the definition callback and receives its own definition,
          // so AttachToLifetime can end it later.
          var lifetimeDefinition = myLifetime.Define("GetValueProperty", (definition, lifetime) =>
          {
            property = new ValueProperty<TValue>(definition, entry, keyIndices, sStorageKey, this, myLogger);
          }, myLogger);

          // When that lifetime ends the property leaves myActiveProperties, so a later request
          // creates a fresh one.
          lifetimeDefinition.Lifetime.AddAction(() => BinarySearchUtil.RemoveValue(myActiveProperties, sStorageKey, ValueProperty.FGetItemKey));

          return property;
        }

        /// <summary>
        /// Can run on any thread: matching properties are picked under the lock, then re-read on
        /// this holder's dispatcher.
        /// </summary>
        public void ExecuteChange([NotNull] SettingsStoreChangeArgs args)
        {
          if (args == null) throw new ArgumentNullException("args");
          var propsToChange = new List<ValueProperty>();
          try
          {
            var hash = args.ChangedStorageKeys;
            using (myLock.Push())
              propsToChange.AddRange(myActiveProperties.Where(prop => hash.Contains(prop.StorageKey)));
          }
          catch (Exception ex)
          {
            // A selection failure is only logged; the update is still scheduled with whatever was
            // collected, possibly nothing.
            myLogger.LogAlgorithmError(ex, null);
          }

          Dispatcher.BeginOrInvoke(myLifetime, "UpdateLivePropertyValues", () =>
          {
            using (myLockSynchronizeShutdown.UsingReadLock(myTimeoutSyncLock))
            {
              // A change that arrives after shutdown does nothing.
              if (myLifetime.IsTerminated)
                return;
              foreach (var item in propsToChange)
              {
                try
                {
                  item.ReadValueFromStore();
                }
                catch (Exception ex)
                {
                  // A failing property is logged and the others still update.
                  myLogger.LogAlgorithmError(ex, null);
                }
              }
            }
          });
        }
        #region ValueProperty (etc)

        private readonly Lifetime myLifetime;
        private readonly IContextBoundSettingsStore myStore;
        private readonly ReaderWriterLockSlim myLockSynchronizeShutdown;
        private readonly ILogger myLogger;
        private readonly JetDispatcher Dispatcher = JetDispatcher.CurrentDispatcher;
        private readonly List<ValueProperty> myActiveProperties = new List<ValueProperty>();
        private readonly SpinWaitLockRef myLock = new SpinWaitLockRef();

        /// <summary>
        /// Untyped base, so properties of different TValue fit in one list and can be found by
        /// storage key.
        /// </summary>
        private abstract class ValueProperty
        {
          protected ValueProperty([NotNull] SettingsScalarEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [NotNull] KeyPathComponents sStorageKey, [NotNull] ValuePropertiesSupportThread owner, [NotNull] ILogger logger)
          {
            if (entry == null) throw new ArgumentNullException("entry");
            if (owner == null) throw new ArgumentNullException("owner");
            if (logger == null) throw new ArgumentNullException("logger");
            Entry = entry;
            KeyIndices = keyIndices;
            StorageKey = sStorageKey;
            myOwner = owner;
            myLogger = logger;
          }

          [NotNull]
          public ValueProperty<TValue> Cast<TValue>()
          {
            var typedProperty = this as ValueProperty<TValue>;
            if (typedProperty == null)
              throw new InvalidOperationException(string.Format("Cannot read entry {0}" + " value as type {1}.", Entry.LocalName, typeof(TValue).Name));
            return typedProperty;
          }

          [NotNull]
          public abstract IUntypedProperty UntypedProperty { get; }

          /// <summary>
          /// Pushes the stored value into the property tagged with TokenUpdateFromSettingsStore, so
          /// the change handler does not write it back. If the store read fails the error is logged
          /// and the property keeps its value.
          /// </summary>
          public void ReadValueFromStore()
          {
            object valueFromSettingsStore;
            try
            {
              valueFromSettingsStore = myOwner.myStore.GetValue(Entry, KeyIndices);
            }
            catch (Exception ex)
            {
              myLogger.LogOuterDataException(ex, null);
              return;
            }
            try
            {
              UntypedProperty.SetValue(valueFromSettingsStore, TokenUpdateFromSettingsStore);
            }
            catch (Exception ex)
            {
              myLogger.LogForeignException(ex, null);
            }
          }

          public abstract void AttachToLifetime([NotNull] Lifetime lifetime);

          /// <summary>
          /// Key selector used to look up properties by storage key.
          /// </summary>
          [NotNull]
          public static readonly Func<ValueProperty, KeyPathComponents> FGetItemKey = property => property.StorageKey;
          [NotNull]
          public static readonly StandardPreconditions.ReadonlyToken TokenUpdateFromSettingsStore = new StandardPreconditions.ReadonlyToken("UpdateFromSettingsStore");
          [NotNull]
          public readonly SettingsScalarEntry Entry;
          [CanBeNull]
          public readonly IDictionary<SettingsKey, object> KeyIndices;
          [NotNull]
          public readonly KeyPathComponents StorageKey;

          [NotNull]
          private readonly ValuePropertiesSupportThread myOwner;
          [NotNull]
          protected readonly ILogger myLogger;
        }

        private class ValueProperty<TValue> : ValueProperty
        {
          public ValueProperty([NotNull] LifetimeDefinition lifetimeDefinition, [NotNull] SettingsScalarEntry entry, IDictionary<SettingsKey, object> keyIndices, [NotNull] KeyPathComponents sStorageKey, [NotNull] ValuePropertiesSupportThread owner, [NotNull] ILogger logger)
            : base(entry, keyIndices, sStorageKey, owner, logger)
          {
            if (lifetimeDefinition == null) throw new ArgumentNullException("lifetimeDefinition");
            if (entry == null) throw new ArgumentNullException("entry");
            myLifetimeDefinition = lifetimeDefinition;
            myOwner = owner;

            // If the entry's type cannot be bound the result is null and the type check is
            // skipped; a known type that differs from TValue throws.
            var entryType = myLogger.CatchAsForeignException(() => entry.ValueClrType.Bind());
            if (entryType != null && typeof(TValue) != entryType)
            {
              throw new ArgumentOutOfRangeException("TValue", typeof(TValue), string.Format("Cannot serve Settings Store Entry {0} of type {1} with property type {2}. The property type parameter must be of exactly the same type as the Settings Store entry.", entry.LocalName, entryType.Name, typeof(TValue).Name));
            }

            // The property starts with the default value and is filled from the store before the
            // change handler is attached, so the first read is never written back.
            Property = new Property<TValue>(EternalLifetime.Instance, entry.LocalName, default(TValue), null, logger);
            ReadValueFromStore();
            Property.EnsureThisThread(EternalLifetime.Instance);
            // Any change that is neither an acknowledgement nor a store refresh is written to the
            // store; write errors are logged.
            Property.Change.Advise(lifetimeDefinition.Lifetime, args =>
            {
              if (args.IsAcknowledging)
                return;
              if (ReferenceEquals(args.Cookie, TokenUpdateFromSettingsStore))
                return;
              myLogger.CatchAsForeignException(() => owner.myStore.SetValue(entry, args.New, keyIndices));
            });
          }

          public override IUntypedProperty UntypedProperty
          {
            get { return Property.AsUntyped; }
          }

          /// <summary>
          /// Duplicate lifetimes are ignored, so each adds one termination action. With lifetimes A
          /// and B, ending A leaves {B}; ending B empties the set and terminates the definition,
          /// which removes the property from myActiveProperties.
          /// </summary>
          public override void AttachToLifetime([NotNull] Lifetime lifetime)
          {
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (!myAttachedLifetimes.Add(lifetime))
              return;
            lifetime.AddAction(() =>
            {
              myOwner.Dispatcher.AssertAccess();
              // Taking the shutdown read lock and then the holder lock means the removal from
              // myActiveProperties, which happens inside Terminate, is guarded like every other
              // access.
              using (myOwner.myLockSynchronizeShutdown.UsingReadLock(myTimeoutSyncLock))
              using (myOwner.myLock.Push())
              {
                myAttachedLifetimes.Remove(lifetime);
                if (myAttachedLifetimes.IsEmpty())
                  myLifetimeDefinition.Terminate();
              }
            });
          }

          [NotNull]
          public readonly IProperty<TValue> Property;

          private readonly LifetimeDefinition myLifetimeDefinition;
          /// <summary>
          /// The lifetimes that currently keep this property alive.
          /// </summary>
          private readonly JetHashSet<Lifetime> myAttachedLifetimes = new JetHashSet<Lifetime>();
          private readonly ValuePropertiesSupportThread myOwner;
        }

        #endregion
      }

      [NotNull]
      private readonly Lifetime myLifetime;
      [NotNull]
      private readonly IContextBoundSettingsStore myStore;
      [NotNull]
      private readonly SpinWaitLockRef myLockThreadList = new SpinWaitLockRef();

      [NotNull]
      private readonly ReaderWriterLockSlim myLockSynchronizeShutdown = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
      [NotNull]
      private readonly Dictionary<Thread, ValuePropertiesSupportThread> myPerThread = new Dictionary<Thread, ValuePropertiesSupportThread>();
      [NotNull]
      private readonly ILogger myLogger;

      #endregion
    }
  }
}
