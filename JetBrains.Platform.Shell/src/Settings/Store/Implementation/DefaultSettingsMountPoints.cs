/*
 * Supplies the default-values layer of the settings system as a single mount point over one
 * composite storage. Default settings arrive as XML streams, from the stream providers seen by the
 * constructor or from assembly resources, and each becomes a read-only storage mounted into the
 * composite for its lifetime. Adding or removing such a mount triggers a recomposition, run inline
 * or queued, that merges the values of all mounts into one composed storage. Until a mount is
 * composed, reads, enumerations and erasures also consult it directly, so its values are visible
 * at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Logging;
using JetBrains.Application.Settings.Storage;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.DataStructures;

namespace JetBrains.Application.Settings.Store.Implementation
{
  [ShellComponent]
  public class DefaultSettingsMountPoints : IProvider<ISettingsStorage>, IProvider<ISettingsStorageMountPoint>
  {
    private readonly Lifetime myLifetime;
    private readonly IThreading myThreading;
    private readonly ILogger myLogger;

    private readonly ICollectionEvents<ISettingsStorage> myStorages;
    private readonly ICollectionEvents<ISettingsStorageMountPoint> myMountPoints;

    [NotNull] private readonly DefaultSettingsComposedStorage myDefaultSettingsComposedStorage;
    /// <summary>
    /// Each queued recomposition request gets the next lifetime in this sequence, which ends the
    /// lifetime given to the request before it.
    /// </summary>
    [NotNull] private readonly SequentialLifetimes mySequenceComposeRequests;

    public DefaultSettingsMountPoints(
      [NotNull] Lifetime lifetime, [NotNull] ISettingsLogger logging, IViewable<IHaveDefaultSettingsStream> streamproviders, [NotNull] IThreading threading)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (logging == null) throw new ArgumentNullException("logging");
      if (threading == null) throw new ArgumentNullException("threading");

      myLifetime = lifetime;
      myThreading = threading;
      myLogger = logging.Logger;
      mySequenceComposeRequests = new SequentialLifetimes(lifetime);

      myDefaultSettingsComposedStorage = new DefaultSettingsComposedStorage(lifetime, logging.Logger);

      // The composite storage is the only mount and the only storage this provider exposes;
      // individual default files are mounted inside it rather than alongside it.
      var theOnlyMount = new SettingsStorageMountPoint(myDefaultSettingsComposedStorage, SettingsStorageMountPoint.MountPath.Default,
        MountPointFlags.IsDefaultValues, SettingsStorageMountPointPriorityClasses.AmbientStorage, IsAvailable.Always, null);

      myMountPoints = new CollectionEvents<ISettingsStorageMountPoint>(lifetime, "DefaultSettingsMountPoints", new List<ISettingsStorageMountPoint> { theOnlyMount }, false);
      myStorages = new CollectionEvents<ISettingsStorage>(lifetime, "DefaultSettingsMountPoints.Storages", new List<ISettingsStorage> { myDefaultSettingsComposedStorage }, false);
      // Each stream provider is asked for its stream under a temporary lifetime that ends once
      // loading is done, while the resulting mount lives as long as the provider stays in the
      // view. A failure from one provider is logged and does not stop the others.
      streamproviders.View(lifetime, (lifeStreamer, streamer) =>
        {
          try
          {
            Lifetimes.Using(lifeData =>
              {
                var stream = myLogger.CatchAsOuterDataError(() => streamer.GetDefaultSettingsStream(lifeData));
                if (stream == null)
                  return;

                LoadFromStream(lifeStreamer, streamer.Name, stream);
              });
          }
          catch (Exception e)
          {
            myLogger.LogAlgorithmError(e);
          }
        });

      // Composes once inline so that defaults loaded from providers during construction are merged
      // before the component is used, independent of any recompositions queued meanwhile.
      myDefaultSettingsComposedStorage.Compose();
    }

    public void LoadFromResources([NotNull] Lifetime lifetime, [NotNull] Assembly assembly, [NotNull] string resname)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (assembly == null) throw new ArgumentNullException("assembly");
      if (resname == null) throw new ArgumentNullException("resname");

      try {
        using (var rawstream = assembly.GetManifestResourceStream(resname)) {
          // A missing resource becomes an ArgumentException that the catch below logs as an outer
          // data error, so the caller never sees it.
          if (rawstream != null)
            LoadFromStream(lifetime, "Default Settings from {0}".FormatEx(resname.QuoteIfNeeded()), rawstream);
          else
            throw new ArgumentException(
              "There is no resource named {0} from assembly {1}.".FormatEx(resname.QuoteIfNeeded(), assembly.FullName.QuoteIfNeeded()));
        }
      } catch (Exception e) {
        myLogger.LogOuterDataException(e, "Could not load default settings.");
      }
    }

    public void LoadFromStream([NotNull] Lifetime lifetime, [NotNull] string name, [NotNull, InstantHandle] Stream stream)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (name == null) throw new ArgumentNullException("name");
      if (stream == null) throw new ArgumentNullException("stream");

      try {
        // The mount lives only while both the caller's lifetime and this component's lifetime are
        // alive.
        var theOnlyLifetime = Lifetimes.CreateIntersection2(myLogger, lifetime, myLifetime).Lifetime;

        // NOTE: one must be really careful not to hold a reference to the stream in the default storage - the
        // stream is often created from an embedded resource, and therefore never goes away, and any objects
        // referenced from it will never go away neither.

        var theOnlyStorage = ReadonlyXmlStreamSettingsStorage.ReadFromXmlStream(theOnlyLifetime, name, stream, myLogger);
        var mount = new SettingsStorageMountPoint(theOnlyStorage, SettingsStorageMountPoint.MountPath.Default,
          MountPointFlags.IsDefaultValues, SettingsStorageMountPointPriorityClasses.AmbientStorage, IsAvailable.Always, name);

        // Registering the mount puts it in the awaiting array at once, so lookups see its values
        // before any recomposition has run.
        myDefaultSettingsComposedStorage.AddMount(theOnlyLifetime, mount);

        // When asynchronous behaviour is prohibited on the current dispatcher, composition runs
        // inline; otherwise it is queued to the threading service and run through the thread
        // manager, and nothing is queued after this component's lifetime has ended.
        Action acRecompose = JetDispatcher.CurrentDispatcher.IsAsyncBehaviorProhibited ? myDefaultSettingsComposedStorage.Compose : delegate
          {
            if (myLifetime.IsTerminated)
              return;

            mySequenceComposeRequests.Next(lifeNext => myThreading.Queue(lifeNext, "UpdateDefaultMountsComposition", () => ThreadManager.Instance.ExecuteTask(myDefaultSettingsComposedStorage.Compose, ApartmentState.Unknown)));
          };
        // The same action runs when the mount lifetime opens and when it closes, so the composed
        // storage is rebuilt both after the mount is added and after it is removed.
        theOnlyLifetime.AddBracket(acRecompose, acRecompose);
      } catch (Exception e) {
        myLogger.LogAlgorithmError(e);
      }
    }

    ICollectionEvents<ISettingsStorage> IProvider<ISettingsStorage>.Items {
      get { return myStorages; }
    }

    ICollectionEvents<ISettingsStorageMountPoint> IProvider<ISettingsStorageMountPoint>.Items {
      get { return myMountPoints; }
    }

    /// <summary>
    /// Keeps a composed storage holding the merged values of all composed mounts, the sets of
    /// mounts currently composed and desired, and an array of mounts not yet composed that readers
    /// consult as a fallback.
    /// </summary>
    private class DefaultSettingsComposedStorage : ISettingsStorage
    {
      private readonly Lifetime myLifetime;
      private readonly ILogger myLogger;

      // the storage that contains all our default values currently in use, processed to be
      // fast to access, compresed to save memory and whatever else possible
      [NotNull] private readonly ISettingsStorage myStorageComposed;

      private readonly JetHashSet<ISettingsStorageMountPoint> myMountsCurrentlyComposed = new JetHashSet<ISettingsStorageMountPoint>();
      private readonly JetHashSet<ISettingsStorageMountPoint> myMountsDesiredComposition = new JetHashSet<ISettingsStorageMountPoint>();
      /// <summary>
      /// Replaced as a whole under myLockData rather than changed in place; readers copy the
      /// reference into a local and then work on that one array without taking the lock.
      /// </summary>
      [NotNull] private ISettingsStorageMountPoint[] myMountsAwaitingComposition = EmptyArray<ISettingsStorageMountPoint>.Instance;

      private readonly SpinWaitLockRef myLockData = new SpinWaitLockRef(); // guards the mount sets and myMountsAwaitingComposition
      /// <summary>
      /// Held for the whole of Compose, so at most one composition runs at a time.
      /// </summary>
      private readonly LockObject myLockCompositionRunning = new LockObject();

      public DefaultSettingsComposedStorage([NotNull] Lifetime lifetime, [NotNull] ILogger logger)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (logger == null) throw new ArgumentNullException("logger");

        myLifetime = lifetime;
        myLogger = logger;

        myStorageComposed = SettingsStorageFactory.CreateStorage(lifetime, "DefaultSettingsComposedStorage", logger);

        // IMPORTANT: make sure we run to completion fully
        lifetime.AddAction(() =>
          {
            lock (myLockCompositionRunning)
            {}
          });
      }

      public void AddMount(Lifetime lifetime, ISettingsStorageMountPoint mount)
      {
        // Opening adds the mount to the desired set and the awaiting array unless it is already
        // composed; closing removes it from both, and the next Compose then removes its values
        // from the composed storage.
        lifetime.AddBracket(() =>
          {
            using (myLockData.Push())
            {
              if (myMountsCurrentlyComposed.Contains(mount))
                return;

              if (myMountsDesiredComposition.Add(mount))
                myMountsAwaitingComposition = myMountsAwaitingComposition.Add(mount);
            }
          },
          () =>
            {
              using (myLockData.Push())
              {
                if (myMountsDesiredComposition.Remove(mount))
                  myMountsAwaitingComposition = myMountsAwaitingComposition.Remove(mount);
              }
            });
      }

      public void Compose()
      {
        lock (myLockCompositionRunning)
        {
          List<ISettingsStorageMountPoint> mountsToAdd;
          List<ISettingsStorageMountPoint> mountsToRemove;
          ISettingsStorageMountPoint[] mountsToUpdate;
          ISettingsStorageMountPoint[] oldNextAtThisMoment;

          using (myLockData.Push())
          {
            // With no mounts wanted, or after termination, the whole composed tree is erased and
            // no mount is left marked as composed.
            if (myLifetime.IsTerminated || myMountsDesiredComposition.IsEmpty())
            {
              myMountsCurrentlyComposed.Clear();
              myStorageComposed.EraseSubtree(new KeyPathComponents(EmptyArray<KeyPathComponent>.Instance), null);
              return;
            }

            // first, calculate our move:
            mountsToAdd = myMountsDesiredComposition.Except(myMountsCurrentlyComposed).ToList();
            mountsToRemove = myMountsCurrentlyComposed.Except(myMountsDesiredComposition).ToList();
            mountsToUpdate = myMountsDesiredComposition.Intersect(myMountsCurrentlyComposed).ToArray();
            // when we do stuff, make sure we don't hold any locks.

            myMountsCurrentlyComposed.UnionWith(myMountsDesiredComposition);
            myMountsCurrentlyComposed.ExceptWith(mountsToRemove);

            // The awaiting array is remembered by reference so the end of Compose can tell whether
            // AddMount or a closing bracket replaced it meanwhile.
            oldNextAtThisMoment = myMountsAwaitingComposition;
          }

          // Removals run before additions, and each removal falls back only to mounts that stay
          // composed, not to those being added in this pass.
          foreach (var mToRemove in mountsToRemove)
            Compose_Remove(mToRemove, mountsToUpdate);
          foreach (var mToAdd in mountsToAdd)
            Compose_Add(mToAdd);

          // If the array is unchanged, every awaiting mount has just been composed. Otherwise only
          // entries not yet composed are kept: with [A,B] remembered and C added during
          // composition, the array [A,B,C] is filtered to [C].
          using (myLockData.Push())
            if (myMountsAwaitingComposition == oldNextAtThisMoment)
              myMountsAwaitingComposition = EmptyArray.GetInstance<ISettingsStorageMountPoint>();
            else {
              // The survivors are counted first so the new array is allocated at exactly their
              // size.
              int n = 0;
              for (int i = 0; i < myMountsAwaitingComposition.Length; i++)
                if (!myMountsCurrentlyComposed.Contains(myMountsAwaitingComposition[i]))
                  ++n;

              var newNexts = new ISettingsStorageMountPoint[n];
              int j = 0;
              for (int i = 0; i < myMountsAwaitingComposition.Length; i++)
                if (!myMountsCurrentlyComposed.Contains(myMountsAwaitingComposition[i]))
                  newNexts[j++] = myMountsAwaitingComposition[i];

              myMountsAwaitingComposition = newNexts;
            }
        }
      }

      private void Compose_Add(ISettingsStorageMountPoint mount)
      {
        var pathCurrent = new KeyPathComponents(new[] { new KeyPathComponent() });
        if (mount.PathInStorage == SettingsStorageMountPoint.MountPath.Default)
          // composition raw: we can avoid re-allocation of key components, just inject the nonames
          mount.MountEnumRaw(pathCurrent, 0, (key, value) => myStorageComposed.Set(key, value, null), null, myLogger);
        else
          // when moving things to lower levels in path, don't even bother trying to save make new things
          mount.MountEnumRaw(pathCurrent, 0, (key, value) =>
            {
              // The enumerator's key object has its first component swapped for the default mount
              // path only for the write and then restored, so the enumeration continues with its
              // own key untouched.
              var tmp = key.Components[0];
              key.Components[0] = SettingsStorageMountPoint.MountPath.Default.KeyPathComponent;
              myStorageComposed.Set(key, value, null);
              key.Components[0] = tmp;
            }, null, myLogger);
      }

      /// <summary>
      /// Rewrites every key of the removed mount with the value found in the mounts that remain
      /// composed, or with null when none of them has it.
      /// </summary>
      private void Compose_Remove(ISettingsStorageMountPoint mount, ISettingsStorageMountPoint[] mountsRemainingComposed)
      {
        var pathCurrent = new KeyPathComponents(new[] { new KeyPathComponent() });
        KeyPathComponent first = pathCurrent.Components[0];

        // when removing values for one mount, check if the value should be found in any of the smaller / lesser priority mounts, and write that instead.
        bool isSameMountPath = false;
        mount.MountEnumRaw(pathCurrent, 0, delegate(KeyPathComponents key, object value) {
            if (!isSameMountPath) {
              first = key.Components[0];
              key.Components[0] = new KeyPathComponent();
            }

            try {
              object valueMerged = null;
              // The array is scanned from its end to its start and each non-null value overwrites
              // the one before, so the mount at the lowest index that has a value wins.
              for (int i = mountsRemainingComposed.Length - 1; i >= 0; i--) {
                var mn = mountsRemainingComposed[i];
                if (mn == mount)
                  throw new InvalidOperationException("The mount being removed is not expected to occur in the list of mounts remaining composed.");

                object v;
                if ((v = mn.MountGetRaw(key, null, myLogger)) != null)
                  valueMerged = v;
              }

              // The value is written at the default mount path in the composed storage; the
              // finally block then puts the enumerator's own first component back.
              key.Components[0] = SettingsStorageMountPoint.MountPath.Default.KeyPathComponent;
              myStorageComposed.Set(key, valueMerged, null);
            } finally {
              if (!isSameMountPath)
                key.Components[0] = first;
            }
          }, null, myLogger);
      }

      string ISettingsStorage.Name {
        get { return "Default Settings Composite Storage"; }
      }

      object ISettingsStorage.Get(KeyPathComponents key, ISettingsStorageTransactionContext transaction)
      {
        // The composed storage answers first; mounts still awaiting composition are searched only
        // when it has no value.
        var storageComposed = myStorageComposed;
        var result = storageComposed.Get(key, transaction);
        if (result != null)
          return result;

        var mountsNexts = myMountsAwaitingComposition;
        if (mountsNexts.Length > 0) {
          List<KeyPathComponent> keyCompsInMount = null;
          // iterate downwards! our own mounts map has higher priority.
          for (int i = mountsNexts.Length - 1; i >= 0; i--) {
            var m = mountsNexts[i];
            if (m.PathInStorage == SettingsStorageMountPoint.MountPath.Default) {
              result = m.Storage.Get(key, transaction);
            } else {
              // For a mount at a non-default path, one copy of the key is made and reused, with
              // only its first component replaced: a key [P, X, Y] is asked of that mount as [its
              // path component, X, Y].
              if (keyCompsInMount == null)
                keyCompsInMount = new List<KeyPathComponent>(key.Components);
              keyCompsInMount[0] = m.PathInStorage.KeyPathComponent;
              result = m.Storage.Get(new KeyPathComponents(keyCompsInMount), transaction);
            }
            if (result != null)
              return result;
          }
        }

        return null;
      }

      void ISettingsStorage.Set(KeyPathComponents key, object value, ISettingsStorageTransactionContext transaction)
      {
        // Writes never change anything; each attempt is only logged as a read-only error.
        myLogger.LogException(new ReadOnlyException("This storage contains default values and cannot be written. "
          + "To override default values, create a higher-priority storage and write there"), new OuterWorldExorigin());
      }

      void ISettingsStorage.AdviseChange(Lifetime lifetime, Action<SettingsStorageChangeArgs> FOnChange, ISettingsStorageTransactionContext transaction)
      {
        // Subscriptions go only to the composed storage; the awaiting mounts are not subscribed.
        myStorageComposed.AdviseChange(lifetime, FOnChange, transaction);
      }

      void ISettingsStorage.Enum(KeyPathComponents root, int nTakeChildLevelOnly, [NotNull] Action<KeyPathComponents, object> FCallback, ISettingsStorageTransactionContext transaction)
      {
        if (FCallback == null) throw new ArgumentNullException("FCallback");

        var mounts = myMountsAwaitingComposition;
        if (mounts.IsEmpty()) {
          myStorageComposed.Enum(root, nTakeChildLevelOnly, FCallback, transaction);
          return;
        }

        // Keys already reported are skipped, so a key present in the composed storage and in
        // awaiting mounts, or in several mounts, is reported once, from the first source
        // enumerated.
        var myUsedKeys = new JetHashSet<KeyPathComponents>();
        Action<KeyPathComponents, object> callback = (components, o) => {
          if (myUsedKeys.Contains(components))
            return;

          // A copy is stored so that later changes to the passed key object, such as an enumerator
          // reusing it, cannot alter the entry in the set.
          myUsedKeys.Add(new KeyPathComponents(components.Components.ToArray()));
          FCallback(components, o);
        };

        // myValues takes priority
        myStorageComposed.Enum(root, nTakeChildLevelOnly, callback, transaction);

        // main mounts next
        List<KeyPathComponent> keyCompsInMount = null;
        for (int i = mounts.Length - 1; i >= 0; i--) {
          var m = mounts[i];
          if (m.PathInStorage == SettingsStorageMountPoint.MountPath.Default) {
            m.Storage.Enum(root, nTakeChildLevelOnly, callback, transaction);
          } else {
            if (keyCompsInMount == null)
              keyCompsInMount = new List<KeyPathComponent>(root.Components);
            keyCompsInMount[0] = m.PathInStorage.KeyPathComponent;
            m.Storage.Enum(new KeyPathComponents(keyCompsInMount), nTakeChildLevelOnly, callback, transaction);
          }
        }
      }

      ISettingsStorageTransactionData ISettingsStorage.AttachToTransaction(Lifetime lifetime, ISettingsStorageTransactionContext transactionToAttach, ISettingsStorageTransactionContext transactionOuter)
      {
        var mounts = myMountsAwaitingComposition;
        // Both the awaiting mounts' storages and the composed storage join the transaction; this
        // storage keeps no transaction state of its own, so its commit and revert do nothing.
        transactionToAttach.AttachStorages(mounts.Select(mount => mount.Storage).Concat(myStorageComposed));
        return new DummySettingsStorageTransactionData(this);
      }

      void ISettingsStorage.EraseSubtree(KeyPathComponents root, ISettingsStorageTransactionContext transaction)
      {
        // The subtree is erased in the composed storage and in every mount still awaiting
        // composition, with the same path remapping as Get.
        myStorageComposed.EraseSubtree(root, transaction);

        List<KeyPathComponent> keyCompsInMount = null;
        var mounts = myMountsAwaitingComposition;
        for (int i = mounts.Length - 1; i >= 0; i--) {
          var m = mounts[i];
          if (m.PathInStorage == SettingsStorageMountPoint.MountPath.Default) {
            m.Storage.EraseSubtree(root, transaction);
          } else {
            if (keyCompsInMount == null)
              keyCompsInMount = new List<KeyPathComponent>(root.Components);
            keyCompsInMount[0] = m.PathInStorage.KeyPathComponent;
            m.Storage.EraseSubtree(new KeyPathComponents(keyCompsInMount), transaction);
          }          
        }
      }

      private class DummySettingsStorageTransactionData : ISettingsStorageTransactionData
      {
        private readonly ISettingsStorage myOwner;

        public DummySettingsStorageTransactionData([NotNull] ISettingsStorage owner)
        {
          if (owner == null) throw new ArgumentNullException("owner");

          myOwner = owner;
        }

        ISettingsStorage ISettingsStorageTransactionData.Storage {
          get { return myOwner; }
        }

        void ISettingsStorageTransactionData.Commit()
        {
        }

        void ISettingsStorageTransactionData.Revert()
        {
        }
      }
    }
  }
}
