using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings.Logging;
using JetBrains.Application.Settings.Store;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Caches;


namespace JetBrains.Application.Settings.UserInterface.FileInjectedLayers
{
  [ShellComponent]
  public class RegisterInjectedMounts
  {
    private readonly IThreading myThreading;


    // By-host-layer mapping of mounted file-based injected layers. This in effect maps the disk
    // file pointed to by such an injected layer to an .xml file in a directory derived from
    // the parent injections host layer. A collection of SettingsKeyName instances is kept on the 
    // injects host layer, and from this collection the injected layers can be read every time on
    // application start.
    // When an injected layer is dynamically added, the SettingsKeyName is persisted in the mount
    // settings and the injected layer is made to mount immediately.
    // Mointed injected layers can be read from in-memory storages only. Changes to their alive
    // in-memory copies are saved to disk every time they are changed.

    private readonly DictionaryEvents<UserFriendlySettingsLayer, CollectionEvents<FileInjectedLayerInstance>> myMapHostToInjected;
    private readonly Dictionary<UserFriendlySettingsLayer.Identity, UserFriendlySettingsLayer> myMapHostIdToHostLayer = new Dictionary<UserFriendlySettingsLayer.Identity, UserFriendlySettingsLayer>();

    [NotNull]
    private readonly SettingsIndexedKey mySchemaKey;
    [NotNull]
    private readonly ILogger myLogger;

    [NotNull]
    private readonly Lifetime myLifetimeComponent;

    private readonly ReaderWriterLockSlim mySynchronizeReadHostLayerCurrentData = new ReaderWriterLockSlim();

    public RegisterInjectedMounts([NotNull] Lifetime lifetimeComponentUnsynchronized, [NotNull] UserInjectedSettingsLayers injections, [NotNull] IThreading threading, [NotNull] ISettingsLogger logging, [NotNull] SettingsSchema schema, [NotNull] IFileSystemTracker filetracker, [NotNull] FileSettingsStorageBehavior behavior)
    {
      myThreading = threading;
      myLogger = logging.Logger;
      this.mySchemaKey = schema.GetIndexedKey<FileInjectedLayerSettingsKey>();

      // All reactions are bound to this nested lifetime rather than to the raw one passed in.
      this.myLifetimeComponent = Lifetimes.Define(lifetimeComponentUnsynchronized, "AsyncSynchronized").Lifetime;

      // Even though things go async below on a mess-thread, the alive mess thread availability 
      // of the settings stores is guaranteed by the client who registers us, in whose best interest
      // it is to be available while THE SIGNALS FROM THEM are being advised. 


      lifetimeComponentUnsynchronized.AddAction(() =>
        {
          // Taking the write lock on termination waits for any Changed handler still holding the
          // read lock, so no synchronization runs past the end of the component lifetime.
          using (this.mySynchronizeReadHostLayerCurrentData.UsingWriteLock(TimeSpan.FromMinutes(1.0)))
          {
          }
        });

      this.myMapHostToInjected = new DictionaryEvents<UserFriendlySettingsLayer, CollectionEvents<FileInjectedLayerInstance>>(myLifetimeComponent, "MapHostToInjected");
      this.myMapHostToInjected.EnsureGuarded(threading.ReentrancyGuard);

      this.myMapHostToInjected.ForEachItem(myLifetimeComponent, (lifePair, pair) =>
        {
          var layerHost = pair.Key;
          var injected = pair.Value;
          if (injected == null)
            throw new InvalidOperationException("NULL collections of injected layers on a host are not allowed.");

          // Keep layer in the map by its identity (we need this for IsLayerMounted/MountLayer)
          lifePair.AddBracket(() => this.myMapHostIdToHostLayer[layerHost.Id] = layerHost, () => this.myMapHostIdToHostLayer.Remove(layerHost.Id));

          // Listen to changes to the hosting settings keys (the list of injected mounts)
          injected.ForEachItem(lifePair, (lifePath, injectedlayer) =>
          {
            // Note that when our lifetime component terminates, all the synchronization work is
            // cancelled (unsubscribed and removed from lifetimes), and since our work is one-way
            // there will be no more subsequent changes to them.

            // Delete the registered injected mount details when the lifetime is terminated.
            // This is kind of a new application start initially so no synchronization issues.
            var layerDeleteAction = new Action(() => layerHost.SettingsStoreContext.DeleteIndexedKey(this.mySchemaKey, new Dictionary<SettingsKey, object> { { this.mySchemaKey, injectedlayer.Id } }));
            // The storage path property is bound to this item's lifetime; a changed path appears
            // as a different instance, so it gets its own storage and registration.
            var filepath = new Property<FileSystemPath>(lifePath, "InjectedFileStoragePath", injectedlayer.ActualPath);

            // The internal in-memory storage is read from the disk file, or initialized to "persisted empty".
            // This assures that the in-memory content is aligned, or tht the file storage gets created
            var cache = new XmlFileSettingsStorage(
              lifePath,
              "UserInjected::File::" + injectedlayer.ActualPath.FullPath.QuoteIfNeeded(),
              filepath,
              SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent.KeepFile,
              threading,
              filetracker,
              behavior);

            // A missing file is created right away from the empty cache, so the disk file and the
            // in-memory content agree from the start.
            if (!injectedlayer.ActualPath.ExistsFile)
            {
              // Signal right away that the initial empty cache should be persisted to the disk.
              cache.SaveToDiskRequested();
            }

            ISettingsStorageSerializable storage = cache.Storage;

            // The persistent identity is built from the index GUID, not from the path, so it
            // survives the file moving while the GUID stays the same.
            var descriptor = new UserInjectedSettingsLayers.UserInjectedLayerDescriptor(lifePath, layerHost.Id, new UserInjectedSettingsLayers.InjectedLayerPersistentIdentity("File" + injectedlayer.Id.ToString()), storage, SettingsStorageMountPoint.MountPath.Default, layerDeleteAction);
            descriptor.InitialMetadata.Set(UserFriendlySettingsLayers.DisplayName, injectedlayer.ActualPath.NameWithoutExtension.QuoteIfNeeded());
            var origin = injectedlayer.ActualPath.Name.QuoteIfNeeded();
            // Origin reads like "name.xml in C:\dir" and drops the directory part when the path
            // has none.
            if (!injectedlayer.ActualPath.Directory.IsNullOrEmpty())
              origin += " in " + injectedlayer.ActualPath.Directory.FullPath.QuoteIfNeeded();
            descriptor.InitialMetadata.Set(UserFriendlySettingsLayers.Origin, origin);
            descriptor.InitialMetadata.Set(UserFriendlySettingsLayers.DiskFilePath, injectedlayer.ActualPath);
            injections.RegisterUserInjectedLayer(lifePath, descriptor);
          });
        });

      // Each time a new injection-hosting layer is discovered,
      // bind the reaction to hosting settings changes
      injections.LayersHostingUserInjections.ForEachItem(myLifetimeComponent, ForEachHostingLayer);
    }

    /// <summary>
    /// Equality covers both the GUID and the resolved path, so the same entry resolved to a new
    /// path counts as a different instance and is remounted.
    /// </summary>
    private class FileInjectedLayerInstance
    {
      public readonly GuidIndex Id;

      [NotNull]
      public readonly FileSystemPath ActualPath;

      public FileInjectedLayerInstance(GuidIndex id, [NotNull] FileSystemPath actualpath)
      {
        // An empty path is rejected because every instance must name a file to mount.
        if (actualpath.IsNullOrEmpty())
          throw new ArgumentNullException("actualpath");

        Id = id;
        ActualPath = actualpath;
      }

      public bool Equals(FileInjectedLayerInstance other)
      {
        if (ReferenceEquals(null, other)) return false;
        if (ReferenceEquals(this, other)) return true;
        return other.Id.Equals(Id) && Equals(other.ActualPath, ActualPath);
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != typeof (FileInjectedLayerInstance)) return false;
        return Equals((FileInjectedLayerInstance) obj);
      }

      public override int GetHashCode()
      {
        unchecked
        {
          // 397 is the usual odd prime multiplier for combining two field hashes.
          return (Id.GetHashCode()*397) ^ ActualPath.GetHashCode();
        }
      }
    }

    // Within this guard, some information from the hosting layer is being sampled but the hosting layer
    // can change its values arbitrarily at a later point. Thanks to the reaction structure, the code
    // is resilent to such events and will quickly reload what it needs. The actual .NET code that is
    // executed within this only performs reading of the local names of injections keys on the __host__
    // layer, from which the actual file path text is read as well, and the rest is sunchronized with a
    // completely local state.
    [Guard(Rgc.Guarded)]
    private void ForEachHostingLayer(Lifetime lifeHost, UserFriendlySettingsLayer layerHost)
    {
      // Register the list of injections associated with this layer
      this.myMapHostToInjected.Add(lifeHost, layerHost, new CollectionEvents<FileInjectedLayerInstance>(lifeHost, "InjectedLayersOfHostLayer", new JetHashSet<FileInjectedLayerInstance>(), true));

      // Generation tracking starts at 1 for the host's lifetime; removing the entry afterwards
      // makes pending and later synchronizations for this host do nothing.
      lifeHost.AddBracket(() =>
      {
        using (this.myLockMapHostToSyncResultsGeneration.Push())
        {
          this.myMapHostToSyncResultsGeneration.Add(layerHost.Id, 1);
        }
      }, () =>
      {
        using (this.myLockMapHostToSyncResultsGeneration.Push())
        {
          this.myMapHostToSyncResultsGeneration.Remove(layerHost.Id);
        }
      });

      // Seed the watchlist first, and then bind to signals from changing the injected mounts list
      this.SynchronizeHostLayer(layerHost);
      layerHost.SettingsStoreContext.Changed.Advise(lifeHost, args =>
      {
        if (args.ChangedKeys.Contains(this.mySchemaKey))
        {
          using (this.mySynchronizeReadHostLayerCurrentData.UsingReadLock(TimeSpan.FromMinutes(1.0)))
          {
            // Checked under the read lock so that a handler arriving after termination does
            // nothing.
            if (!this.myLifetimeComponent.IsTerminated)
              this.SynchronizeHostLayer(layerHost);
          }
        }
      });


      // Register to signals from a change of the hosting layer base path property
      layerHost.Metadata.GetOrCreateProperty<FileSystemPath>(UserFriendlySettingsLayers.DiskFilePath)
        .Change.Advise_HasNew(lifeHost, () =>
        {
          this.SynchronizeHostLayer(layerHost);
        });
    }

    private readonly Dictionary<UserFriendlySettingsLayer.Identity, int> myMapHostToSyncResultsGeneration = new Dictionary<UserFriendlySettingsLayer.Identity, int>();
    private readonly SpinWaitLockRef myLockMapHostToSyncResultsGeneration = new SpinWaitLockRef();

    [Guard(Rgc.Invalid)]
    private void SynchronizeHostLayer([NotNull] UserFriendlySettingsLayer layerHost)
    {
      var generation = 0;
      using (this.myLockMapHostToSyncResultsGeneration.Push())
      {
        // A generation of zero means the host is not registered (the bracket seeds it with 1), so
        // a call for an unknown or already removed host does nothing.
        generation = this.myMapHostToSyncResultsGeneration.TryGetValue(layerHost.Id);
        if (generation == 0)
          return;

        // Each call takes a new generation, so among calls racing for one host only the last to
        // increment can still match when its queued apply runs.
        ++generation;
        this.myMapHostToSyncResultsGeneration[layerHost.Id] = generation;
      }

      // Scan the host layer for injections
      var hashCurrent = this.SynchronizeHostLayer_ReadCurrent(layerHost);

      Action FApplyToCollection = () =>
      {
        IThreadingEx.LogAssertGuarded(this.myThreading);

        // Assures matching with the hosting layer still alive
        CollectionEvents<FileInjectedLayerInstance> layersInjected;
        // The host may have been removed between reading and applying; then there is no collection
        // left to update.
        if (!myMapHostToInjected.TryGetValue(layerHost, out layersInjected))
          return;

        // Apply actual injections state for the requested host and generation
        if (hashCurrent.SetEquals(layersInjected))
          return;

        // Otherwise synchronize the existing collection to match the watchlist set
        hashCurrent.Where(item => !layersInjected.Contains(item)).ForEach(item => layersInjected.Add(item));
        // ToList takes a snapshot first because removing items from layersInjected while
        // enumerating it would invalidate the enumeration.
        layersInjected.Where(item => !hashCurrent.Contains(item)).ToList().ForEach(item => layersInjected.Remove(item));
      };

      // On the main thread the new reading is applied at once, with no queueing and no generation
      // check.
      if (this.myThreading.Dispatcher.CheckAccess())
      {
        FApplyToCollection();
        return;
      }

      // If a change on a non-mess thread, merge readings with the main thread
      // Also, this is the only place where we're synchronizing with any disk i/o operations, all the other
      // affected stuff is pretty much pure in-memory and mess-controlled. This will best guarantee best 
      // maximum reaction time with respect to external changes of .csproj files, avoiding potentially
      // lengthy .csproj I/O operations to degrade the mess-thread throughput

      // The synchronization state is reflected all the time in _MapHostToSyncResultsGeneration, which is
      // updated by this method and maintains the version serial number of the synchrnonization.
      // When handling the actual change, this is revealed from the above map, and always the last operation
      // is the one still applied to the actual watchlist. The changes to the actual watchlist are massive,
      // and two threads changing a watchlist at the same time is nasty because of likely internal updates
      // right during the reads, running this at the mess-thread time and situation being always certain
      // is great

      this.myThreading.ExecuteOrQueue("ApplyFileInjectedLayersToCollection", () =>
      {
        bool isLatestGeneration;
        using (this.myLockMapHostToSyncResultsGeneration.Push())
        {
          // A stale reading is dropped here: if a newer synchronization for this host bumped the
          // counter since this one was read, its apply is skipped. Example: calls read generations
          // 2 and 3, and only the apply holding 3 is carried out.
          isLatestGeneration = generation == this.myMapHostToSyncResultsGeneration.TryGetValue(layerHost.Id);
        }
        if (isLatestGeneration)
          FApplyToCollection();
      });
    }


    [NotNull]
    private JetHashSet<FileInjectedLayerInstance> SynchronizeHostLayer_ReadCurrent([NotNull] UserFriendlySettingsLayer layerHost)
    {
      if (layerHost == null)
        throw new ArgumentNullException("layerHost");

      var hostLayerBasePath = TryGetHostLayerBasePath(layerHost);
      var result = new JetHashSet<FileInjectedLayerInstance>();
      // Each indexed key holds one injection under its GUID, with an absolute path and an optional
      // relative one.
      foreach (var data in layerHost.SettingsStoreContext.EnumIndexedKeys<GuidIndex, FileInjectedLayerSettingsKey>())
      {
        var guid = data.First;
        var rooted = data.Second;
        if (rooted.AbsolutePath.IsNullOrEmpty())
        {
          // Discard empty absolute path entries. They shouldn't be in there in the first place.
          var exception = new Exception("The injected layer does not specify an absolute path.");
          this.myLogger.LogOuterDataException(exception);
          continue;
        }

        if (!rooted.AbsolutePath.IsAbsolute)
        {
          // Discard relatives. We shouldn't try converting them to absolute using a weird resolve directory,
          // this only introduces a confusion on behalf of the system (path conversions are expensive, and hurtful)
          // We'll assume that when a file is injected with a relative it will be already preceded by a missing
          // .sln error much before this, and so this is merely some edge check that users won't likely ever see
          var exception = new Exception("The injected layer absolute path is not actually absolute.");
          this.myLogger.LogOuterDataException(exception);
          continue;
        }

        // The relative path, resolved against the host's own file, wins when it is usable, so
        // injections follow the host file when it moves together with them.
        FileSystemPath actualPath = null;
        if (hostLayerBasePath != null && !rooted.RelativePath.IsNullOrEmpty())
        {
          // A relative entry that turns out to be rooted is logged, and the absolute path is used
          // instead.
          if (rooted.RelativePath.IsAbsolute)
          {
            var exception = new Exception("The injected layer relative path is actually absolute.");
            this.myLogger.LogOuterDataException(exception);
          }
          else
            actualPath = hostLayerBasePath.Combine(rooted.RelativePath);
        }

        if (actualPath == null)
          // Discard relative paths if there's no actual hosting layer base path
          // Or if the relative path was not specified or empty
          actualPath = rooted.AbsolutePath;

        result.Add(new FileInjectedLayerInstance(guid, actualPath));
      }
      return result;
    }

    [CanBeNull]
    private static FileSystemPath TryGetHostLayerBasePath([NotNull] UserFriendlySettingsLayer layerHost)
    {
      if (layerHost == null)
        throw new ArgumentNullException("layerHost");

      // The returned value is used directly as the base for Combine and for ConvertToRelativePath.
      FileSystemPath hostLayerBasePath = layerHost.Metadata.TryGet(UserFriendlySettingsLayers.DiskFilePath);
      // A missing or non-rooted host path means there is no base, and callers fall back to
      // absolute paths.
      if (hostLayerBasePath.IsNullOrEmpty() || !hostLayerBasePath.IsAbsolute)
        hostLayerBasePath = null;
      return hostLayerBasePath;
    }

    [Guard(Rgc.Guarded)]
    public void Synchronize()
    {
      IThreadingEx.LogAssertGuarded(this.myThreading);
      foreach (var pair in myMapHostToInjected)
      {
        this.SynchronizeHostLayer(pair.Key);
      }
    }

    internal bool IsLayerInjected([NotNull] UserFriendlySettingsLayer.Identity host, [NotNull] FileSystemPath file)
    {
      if (host == null)
        throw new ArgumentNullException("host");

      if (file.IsNullOrEmpty())
        throw new ArgumentNullException("file");

      myThreading.Dispatcher.AssertAccess();

      var hostLayer = this.myMapHostIdToHostLayer.TryGetValue(host);
      if (hostLayer == null)
      {
        return false;
      }

      // The comparison is on the resolved path, so a file counts as injected even when it was
      // stored relative to the host.
      return this.myMapHostToInjected[hostLayer].Any(instance => instance.ActualPath == file);
    }


    internal void InjectLayer([NotNull] UserFriendlySettingsLayer.Identity host, [NotNull] FileSystemPath file)
    {
      if (host == null)
        throw new ArgumentNullException("host");

      if (file.IsNullOrEmpty())
        throw new ArgumentNullException("file");

      myThreading.Dispatcher.AssertAccess();


      var hostLayer = this.myMapHostIdToHostLayer.TryGetValue(host);
      if (hostLayer == null)
      {
        throw new ArgumentOutOfRangeException("host", host, "There is no such injections host settings layer.");
      }

      FileSystemPath hostLayerBasePath = TryGetHostLayerBasePath(hostLayer);

      // Relative input is only accepted against the host's base; without that base there is
      // nothing to anchor it to.
      if (!file.IsAbsolute)
      {
        if (hostLayerBasePath == null)
        {
          throw new ArgumentOutOfRangeException("file", file, "The injected layer file path must not be relative when the hosting layer does not define a disk file path.");
        }

        // Make sure the filename is absolutized because at the same time the relative past version may not be stored
        file = hostLayerBasePath.Combine(file);
      }


      var relative = hostLayerBasePath.IsNotNullOrEmpty() ? file.ConvertToRelativePath(hostLayerBasePath) : null;
      // Paths that cannot be made relative, for example on another drive, keep only the absolute
      // form.
      if (relative.IsNullOrEmpty() || relative.IsAbsolute)
        relative = null;

      // A new GUID each time means injecting the same file twice creates two separate entries.
      var idInstance = GuidIndex.NewGuid();
      var key = new Dictionary<SettingsKey, object>() { { this.mySchemaKey, idInstance } };
      hostLayer.SettingsStoreContext.SetValue((FileInjectedLayerSettingsKey k) => k.AbsolutePath, file, key);
      if (relative != null)
        hostLayer.SettingsStoreContext.SetValue((FileInjectedLayerSettingsKey k) => k.RelativePath, relative, key);

      // The index key is created after both values are set, so the Changed handler is meant to see
      // a complete entry when it reads the list again.
      hostLayer.SettingsStoreContext.CreateIndexedKey(this.mySchemaKey, key);
    }
  }
}
