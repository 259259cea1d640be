/*
 * Collects change notifications from the storages behind a settings store's mount points, keeps
 * them per registered client, and hands them to clients in batches. The constructor subscribes
 * SinkMountChanges to each mount's storage and registers DispatchChanges with the dispatcher,
 * getting back an action that requests a dispatch run. Clients come from RegisterClientForMounts
 * or RegisterClientForMountsLive, and ClientInfo's constructor calls back into RegisterMount for
 * each of its mounts, filling the mount-to-client map that SinkMountChanges reads. Pending changes
 * sit in two maps guarded by one lock; DispatchChanges swaps them for empty ones and fires each
 * client's event outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Storage;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.Application.Settings.Store.Implementation
{
  public class SettingsStoreChangeSink
  {
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly ISettingsStore myStore;
    /// <summary>
    /// Action returned by the dispatcher; calling it requests a later DispatchChanges run. It is
    /// called whenever a new pending change is queued.
    /// </summary>
    [NotNull] private readonly Action myFRequestDispatch;
    /// <summary>
    /// RegisterMount held as a delegate and handed to each ClientInfo, so a client can register its
    /// mounts without reaching the sink's private maps.
    /// </summary>
    [NotNull] private readonly Action<Lifetime, /*client=*/ClientInfo, ISettingsStorageMountPoint, /*isAdded*/bool> myFRegisterMount;

    [NotNull] private readonly ILogger myLogger;

    // all concurrent dictionaries lock on the same lock, for multiple fine-grained locks are dangerous
    [NotNull] private readonly SpinWaitLockRef myLock = new SpinWaitLockRef();
    /// <summary>Stores client ⇒ changed keys which are relative to the mounts which the client registered</summary>
    [NotNull] private OneToSetMap<ClientInfo, KeyPathComponents> myMapClientsToSimpleChanges = new OneToSetMap<ClientInfo, KeyPathComponents>();

    /// <summary>Stores client ⇒ mounts which the client requested to send events for but which the client did not let us know</summary>
    [NotNull] private OneToSetMap<ClientInfo, ISettingsStorageMountPoint> myMapClientsToWholeMountChanges = new OneToSetMap<ClientInfo, ISettingsStorageMountPoint>();

    /// <summary>
    /// Mount ⇒ clients currently registered for it; SinkMountChanges reads it to decide which
    /// clients get a storage change. RegisterMount refuses a mount/client pair that is already
    /// present.
    /// </summary>
    [NotNull] private readonly OneToSetMap<ISettingsStorageMountPoint, ClientInfo> myMapMountToClients = new OneToSetMap<ISettingsStorageMountPoint, ClientInfo>();

    public SettingsStoreChangeSink(
      [NotNull]             Lifetime lifetime,
      [NotNull]             ISettingsStore store,
      [CanBeNull]           ISettingsStorageTransactionContext transaction,
      [NotNull]             ILogger logger,
      [NotNull]             ISettingsChangeDispatch changedispatch)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (store == null) throw new ArgumentNullException("store");
      if (logger == null) throw new ArgumentNullException("logger");
      if (changedispatch == null) throw new ArgumentNullException("changedispatch");

      myLifetime = lifetime;
      myStore = store;
      myLogger = logger;

      if (SettingsStorageHelpers.OptionTrace)
        this.Init_Logging(lifetime, logger, store);

      // DispatchChanges is not called directly; work is queued and then requested through the
      // returned action.
      this.myFRequestDispatch = changedispatch.RegisterForDispatch(lifetime, this.DispatchChanges);

      // ForEachItem also covers mounts added later, and each storage subscription ends with that
      // mount's own lifetime.
      store.MountPoints.MountPoints.ForEachItem(lifetime,
        (lifeMount, mount) => this.SinkMountChanges(lifeMount, mount, transaction, logger));

      this.myFRegisterMount = this.RegisterMount;
    }

    private void Init_Logging(Lifetime lifetime, ILogger logger, ISettingsStore store)
    {
      if (!SettingsStorageHelpers.OptionTrace)
        return;

      // Writes one trace entry now and another when the lifetime terminates.
      lifetime.AddBracket(
        () => logger.LogMessage(string.Format("[SettingsStoreChangeSink({0})] Created for store {0}.", store), LoggingLevel.TRACE),
        () => logger.LogMessage(string.Format("[SettingsStoreChangeSink({0})] Terminated for store {0}.", store), LoggingLevel.TRACE));
    }

    /// <summary>
    /// Ties a client's interest in one mount to a lifetime. On open it records the mount ⇒ client
    /// pair and, if acknowledgement is asked for, queues the whole mount so the client is told
    /// about every key in it. On close it again queues the whole mount while the client is alive,
    /// so the client learns which keys went away; if the client is already terminated its pending
    /// changes are dropped instead. Each step is wrapped separately so a failure in one is logged
    /// and does not skip the next.
    /// </summary>
    private void RegisterMount(Lifetime lifeClientMount, ClientInfo client, ISettingsStorageMountPoint mount, bool isWithAddAcknowledgement)
    {
      lifeClientMount.AddBracket(
        delegate
        {
          using (this.myLock.Push())
          {
            try
            {
              // A duplicate registration is logged and returns before the acknowledgement step,
              // leaving the existing pair as the only one.
              if (this.myMapMountToClients.ContainsPair(mount, client))
              {
                this.myLogger.LogOuterDataException(new System.InvalidOperationException(
                  string.Format("Cannot register mount {0} for this client because it already has that mount registered.", mount.Name.QuoteIfNeeded())));
                return;
              }
              else
              {
                this.myMapMountToClients.Add(mount, client);
              }
            }
            catch (Exception e)
            { this.myLogger.LogAlgorithmError(e); }
            try
            {
              if (isWithAddAcknowledgement)
              {
                this.myMapClientsToWholeMountChanges.Add(client, mount);
                this.myFRequestDispatch();
              }
            }
            catch (Exception e)
            { this.myLogger.LogAlgorithmError(e); }
          }
        },
        () =>
        {
          using (this.myLock.Push())
          {
            try
            {
              if (!client.Lifetime.IsTerminated)
              {
                this.myMapClientsToWholeMountChanges.Add(client, mount);
                this.myFRequestDispatch();
              }
              else
              {
                // Both pending maps are cleared for a terminated client, because DispatchChanges
                // would skip it anyway.
                this.myMapClientsToWholeMountChanges.RemoveKey(client);
                this.myMapClientsToSimpleChanges.RemoveKey(client);
              }
            }
            catch (Exception e)
            { this.myLogger.LogAlgorithmError(e); }
            try
            {
              // Runs after queuing, so changes arriving from the storage before this point still
              // reach the client.
              this.myMapMountToClients.Remove(mount, client);
            }
            catch (Exception e)
            { this.myLogger.LogAlgorithmError(e); }
          }
        });
    }

    /// <summary>
    /// Takes all pending changes and fires one event per live client with a sorted set of
    /// mount-relative keys. Whole-mount entries are expanded into every key the mount currently
    /// holds, merged with the client's simple changes, and the result is fired only if not empty.
    /// Each client is handled in its own try block so one failing handler does not stop the rest.
    /// </summary>
    private void DispatchChanges()
    {
      OneToSetMap<ClientInfo, KeyPathComponents> oldMapClientsToSimpleChanges;
      OneToSetMap<ClientInfo, ISettingsStorageMountPoint> oldMapClientsToWholeMountChanges;

      using (this.myLock.Push())
      {
        if (myMapClientsToSimpleChanges.IsEmpty() && myMapClientsToWholeMountChanges.IsEmpty())
          return;

        // Swapping in fresh maps under the lock lets new changes keep accumulating while this
        // batch is expanded and fired without holding the lock.
        oldMapClientsToSimpleChanges = this.myMapClientsToSimpleChanges;
        myMapClientsToSimpleChanges = new OneToSetMap<ClientInfo, KeyPathComponents>();
        oldMapClientsToWholeMountChanges = this.myMapClientsToWholeMountChanges;
        myMapClientsToWholeMountChanges = new OneToSetMap<ClientInfo, ISettingsStorageMountPoint>();
      }

      // build whole mounts changes
      var mapMountToAllKeys = new Dictionary<ISettingsStorageMountPoint, List<KeyPathComponents>>();
      // Several clients may need the same mount; the dictionary makes each mount be enumerated
      // once.
      foreach (ISettingsStorageMountPoint mount in oldMapClientsToWholeMountChanges.Values)
      {
        if (!mapMountToAllKeys.ContainsKey(mount))
          mapMountToAllKeys.Add(mount, new List<KeyPathComponents>());
      }

      var prefix = new KeyPathComponents(new List<KeyPathComponent>() { default(KeyPathComponent) });
      foreach (var pair in mapMountToAllKeys)
      {
        // Each enumerated key gets its first component reset to default, the same mount-relative
        // form SinkMountChanges produces, so both sources merge into one key set.
        ISettingsStorageMountPointEx.MountEnumRaw(pair.Key, prefix, 0, (components, o) =>
        {
          var clone = components.Clone();
          clone.Components[0] = default(KeyPathComponent);
          pair.Value.Add(clone);
        }, this.myStore.MountingPointsTransaction, this.myLogger);
        pair.Value.Sort();
      }

      // Union of clients with simple changes and clients with whole-mount changes.
      var clients = new JetHashSet<ClientInfo>(oldMapClientsToSimpleChanges.Keys);
      clients.AddRange(oldMapClientsToWholeMountChanges.Keys);
      foreach (ClientInfo client in clients)
      {
        try
        {
          // Changes queued for a client that terminated before dispatch are discarded here.
          if (client.Lifetime.IsTerminated)
            continue;

          var simpleChanges = oldMapClientsToSimpleChanges[client].ToList();
          // add changes from whole acknowledged mounts
          var wholeMounts = oldMapClientsToWholeMountChanges[client];
          foreach (ISettingsStorageMountPoint mount in wholeMounts)
          {
            simpleChanges.AddRange(
              mapMountToAllKeys.TryGetValue(mount) ?? Enumerable.Empty<KeyPathComponents>());
          }

          if (simpleChanges.IsEmpty())
            continue;

          // Sorting before building the sorted set puts the keys from both sources in one order.
          simpleChanges.Sort();
          var args = new SettingsStoreChangeArgs(new JetHashSetSorted<KeyPathComponents>(simpleChanges),
            myStore.Schema, myLogger);

          // fire dispatched event
          client.FireChanged(args);
        }
        catch (Exception e)
        { this.myLogger.LogAlgorithmError(e); }
      }
    }

    [NotNull]
    public ClientInfo RegisterClientForMounts([NotNull] Lifetime lifetime, [NotNull] IEnumerable<ISettingsStorageMountPoint> mountsInitial)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (mountsInitial == null) throw new ArgumentNullException("mountsInitial");

      // The client lifetime is the intersection of the caller's and the sink's, so it ends when
      // either ends.
      return new ClientInfo(Lifetimes.CreateIntersection2(myLogger, lifetime, myLifetime).Lifetime, mountsInitial,
        this.myFRegisterMount, this.myLogger);
    }

    [NotNull]
    public ClientInfo RegisterClientForMountsLive([NotNull] Lifetime lifetime, [NotNull] ICollectionEvents<ISettingsStorageMountPoint> mountsLive)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (mountsLive == null) throw new ArgumentNullException("mountsLive");

      // Same as RegisterClientForMounts; ClientInfo detects the live collection and follows its
      // additions and removals.
      return new ClientInfo(Lifetimes.CreateIntersection2(myLogger, lifetime, myLifetime).Lifetime, mountsLive,
        this.myFRegisterMount, this.myLogger);
    }

    /// <summary>
    /// Listens to one mount's storage. Each change is narrowed to keys whose first component is the
    /// mount's path component, rewritten to the mount-relative form and queued for every client of
    /// that mount. A dispatch is requested only if at least one queued key was new.
    /// </summary>
    private void SinkMountChanges([NotNull] Lifetime lifetime, [NotNull] ISettingsStorageMountPoint mount, ISettingsStorageTransactionContext transaction, ILogger logger)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (mount == null) throw new ArgumentNullException("mount");
      KeyPathComponent componentMountPath = mount.PathInStorage.KeyPathComponent;

      mount.Storage.AdviseChange(lifetime,
        delegate(SettingsStorageChangeArgs args)
        {
          try
          {
            bool changesMade;
            ICollection<ClientInfo> clients;

            using (myLock.Push())
            {
              clients = myMapMountToClients[mount];
              if (clients.IsEmpty())
                return;

              // Example: with mount component A, key [A, B, C] becomes [default, B, C], while [X,
              // B] and an empty key are dropped. The query is lazy and is evaluated inside the
              // lock by the loop below.
              IEnumerable<KeyPathComponents> keys = args.Keys
                .Where(k => !k.Components.IsNullOrEmpty() && k.Components[0] == componentMountPath)
                .Select(k =>
                {
                  KeyPathComponents clone = k.Clone();
                  clone.Components[0] = default(KeyPathComponent);
                  return clone;
                });

              changesMade = false;
              // Add is placed before || so it runs for every pair even after changesMade is
              // already true.
              foreach (KeyPathComponents key in keys)
                foreach (var c in clients)
                  changesMade = this.myMapClientsToSimpleChanges.Add(c, key) || changesMade;
            }

            // request that these changes are scheduled to be fired
            try
            {
              // Requested outside the lock; a failure here is logged as foreign because it comes
              // from the dispatcher.
              if (changesMade)
                this.myFRequestDispatch();
            }
            catch (Exception e)
            { logger.LogForeignException(e); }
          }
          catch (Exception e)
          { logger.LogAlgorithmError(e); }
        },
        transaction
      );
    }

    /// <summary>Encapsulates a client and allows it to acknowledge mounts.
    /// All fields/event (except the lifetime) should be thread-safe.</summary>
    public class ClientInfo
    {
      /// <summary>
      /// Settings store may store events for removed clients in order to later get rid of duplicates in changed key names and fire
      /// mounts acknowledgements (names only). After the initial key name pass client is removed if its lifetime is terminated. Therefore
      /// all external code should immediately sync its lifetime with <see cref="SettingsStoreChangeSink.myLifetime"/> and sync this lifetime
      /// with its own by creating <see cref="Lifetimes.CreateIntersection2"/>.
      /// </summary>
      internal readonly Lifetime Lifetime;
      /// <summary>
      /// Raised by FireChanged with mount-relative keys; the signal is bound to the client
      /// lifetime.
      /// </summary>
      [NotNull] public readonly ISignal<SettingsStoreChangeArgs> Changed;

      internal ClientInfo([NotNull]             Lifetime lifetime,
                          [NotNull]             IEnumerable<ISettingsStorageMountPoint> mountsInitial,
                          [NotNull]             Action<Lifetime, ClientInfo, ISettingsStorageMountPoint, /*isAdded*/bool> FRegisterMount,
                          [NotNull]             ILogger logger)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (mountsInitial == null) throw new ArgumentNullException("mountsInitial");
        if (FRegisterMount == null) throw new ArgumentNullException("FRegisterMount");
        if (logger == null) throw new ArgumentNullException("logger");

        this.Lifetime = lifetime;
        this.Changed = new Signal<SettingsStoreChangeArgs>(lifetime, "Changed", logger);
        
        // On termination, waits up to 16 seconds for the monitor held by FireChanged, so an event
        // in progress can finish; on timeout only a log entry is written.
        lifetime.AddAction(delegate
        {
          if (Monitor.TryEnter(this, TimeSpan.FromSeconds(16)))
          {
            Monitor.Exit(this);
            return;
          }
          logger.LogForeignException(new InvalidOperationException(
            "The client is shutting down and processing settings changes at the same time, which is taking too long."));
        });

        var mountsInitialLive = mountsInitial as ICollectionEvents<ISettingsStorageMountPoint>;
        if (mountsInitialLive != null)
        {
          // The lambda captures this variable, so mounts present during ForEachItem's first pass
          // are registered without acknowledgement, and mounts added after it is set to true get a
          // whole-mount acknowledgement.
          var isNotInitialAck = false;
          mountsInitialLive.ForEachItem(lifetime,
            (lifeMount, mount) => FRegisterMount(Lifetimes.CreateIntersection2(lifeMount, lifetime).Lifetime, this, mount, isNotInitialAck));
          isNotInitialAck = true;
        }
        else
        {
          // A plain sequence is registered once under the whole client lifetime with no
          // acknowledgement; each mount's failure is logged alone.
          foreach (ISettingsStorageMountPoint mount in mountsInitial)
          {
            try
            {
              FRegisterMount(lifetime, this, mount, /*add immediately*/false);
            }
            catch (Exception e)
            { logger.LogAlgorithmError(e); }
          }
        }
      }

      public void FireChanged([NotNull] SettingsStoreChangeArgs args)
      {
        if (args == null) throw new ArgumentNullException("args");

        // An empty change set is rejected; DispatchChanges skips clients with no changes before
        // calling here.
        if (args.ChangedStorageKeys.IsEmpty())
          throw new ArgumentOutOfRangeException("args", args, "There must be at least some changes in the change arguments to be fired.");

        // The same monitor is awaited by the termination action, so firing and shutdown do not
        // overlap; after 16 seconds this throws instead.
        if (!Monitor.TryEnter(this, TimeSpan.FromSeconds(16)))
          throw new InvalidOperationException(
            "The client is shutting down and processing settings changes at the same time, which is taking too long.");

        try
        {
          // The lifetime may have ended while waiting for the monitor, so it is checked again
          // before firing.
          if (!Lifetime.IsTerminated)
            this.Changed.Fire(args);
        }
        finally
        {
          Monitor.Exit(this);
        }
      }
    }
  }
}
