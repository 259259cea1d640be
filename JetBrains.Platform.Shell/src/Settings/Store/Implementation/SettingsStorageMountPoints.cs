/*
 * Gathers every mount point published by the registered providers into one live collection and
 * indexes them for fast filtering by data context. On the dispatcher thread, each added mount
 * joins an availability group that has the same priority and accepts it, or else a new group
 * inserted so that the list stays sorted by ascending priority. When a mount's lifetime ends, its
 * group is dropped if it has become empty. Readers in FilterMountsByContext walk a lock-free array
 * snapshot of the groups; every change to the list nulls the snapshot, and the next reader
 * rebuilds it under the spin lock. An optional self-check verifies the index after each change.
 */
namespace JetBrains.Application.Settings.Store.Implementation {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using JetBrains.Annotations;
  using JetBrains.Application.DataContext;
  using JetBrains.Application.Settings.Logging;
  using JetBrains.Application.Settings.Store;
  using JetBrains.DataFlow;
  using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
  using JetBrains.Threading;
  using JetBrains.Util;
  using JetBrains.Util.Concurrency;
  using JetBrains.Util.dataStructures;

  [ShellComponent]
  public class SettingsStorageMountPoints {
    /// <summary>
    /// Kept sorted by ascending Priority, so it can be binary searched and new groups inserted in
    /// order; several adjacent groups may share one priority. It is accessed only while holding the
    /// spin lock.
    /// </summary>
    private readonly IList<MountsGrouped> myMountsGroupedByAvailabilityLocked = new List<MountsGrouped>();
    private readonly Lifetime myLifetimeComponent;

    [NotNull]
    public readonly IEnumerable<ISettingsStorageMountPoint> EnumMountPointsLiveOrdered;

    [NotNull]
    public readonly ICollectionEvents<ISettingsStorageMountPoint> MountPoints;

    /// <summary>
    /// Starts as an empty array, so a reader finds no groups before any mount is added. Null means
    /// stale: each insert or removal in the locked list sets it to null.
    /// </summary>
    private MountsGrouped[] myMountsGroupedByAvailabilityLockFree = EmptyArray.GetInstance<MountsGrouped>();

    private SpinWaitLock myLockMountsGroupedByAvailabilityLocked;
    private readonly ILogger myLogger;
    private readonly SelfCheckControl mySelfCheckControl;

    public SettingsStorageMountPoints(
      [NotNull] Lifetime lifetime,
      [NotNull] IViewable<IProvider<ISettingsStorageMountPoint>> mounts,
      [NotNull] IThreading threading,
      [NotNull] ISettingsLogger logging,
      SelfCheckControl selfCheckControl) {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (mounts == null) throw new ArgumentNullException("mounts");
      if (threading == null) throw new ArgumentNullException("threading");
      if (logging == null) throw new ArgumentNullException("logging");

      myLifetimeComponent = lifetime;
      mySelfCheckControl = selfCheckControl;
      myLogger = logging.Logger;
      MountPoints = new CollectionEvents<ISettingsStorageMountPoint>(lifetime, new PropertyId<ISettingsStorageMountPoint>("MountPoints"), new JetHashSet<ISettingsStorageMountPoint>(), true, myLogger);
      // Each provider's items flow into MountPoints for as long as that provider's lifetime lasts.
      mounts.View(lifetime, delegate(Lifetime lifeProvider, IProvider<ISettingsStorageMountPoint> provider) {
        provider.Items.FlowInto(lifeProvider, MountPoints);
      });
      // Compares by Priority alone, so mounts are ordered from the lowest priority value to the
      // highest.
      EnumMountPointsLiveOrdered = MountPoints.ToLiveOrderedEnumerable(lifetime, (ISettingsStorageMountPoint α, ISettingsStorageMountPoint β) => α.Priority.CompareTo(β.Priority));

      // Indexing runs once per mount, with a lifetime for that mount on which Init_ForEachMount
      // registers its cleanup.
      MountPoints.View(lifetime, delegate(Lifetime lifeMount, ISettingsStorageMountPoint mount) {
        myLogger.CatchAsAlgorithmError(
          () => { Init_ForEachMount(lifeMount, mount, threading, myLogger); }
        );
      });
    }

    [NotNull]
    static readonly Func<MountsGrouped, double> myFGetGroupPriority = group => group.Priority;

    void Init_ForEachMount([NotNull] Lifetime lifetime, [NotNull] ISettingsStorageMountPoint mount, [NotNull] IThreading threading, [NotNull] ILogger logger) {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (mount == null) throw new ArgumentNullException("mount");
      if (threading == null) throw new ArgumentNullException("threading");
      if (logger == null) throw new ArgumentNullException("logger");
      // The index must be changed from the dispatcher thread; on any other thread this either logs
      // or throws.
      if (!threading.Dispatcher.CheckAccess()) {logger.LogOrThrowException(new ThreadAccessException(threading.Dispatcher.Thread), new AssertionExorigin());} 

      if (mySelfCheckControl.OptionIsSelfCheckOn) {
        lifetime.AddAction(() => {
          myLockMountsGroupedByAvailabilityLocked.Enter();
          try {
            AssertConsistentSlow();
          } finally {
            myLockMountsGroupedByAvailabilityLocked.Exit();
          }
        });
      }

      // The box is shared with the cleanup action so that, when the mount goes away, cleanup can
      // tell which group received the mount and whether that group is now empty.
      var groupAddedToBox = new Boxed<IIsAvailableOptimizedGroup>(null);
      lifetime.AddAction(() => Init_ForEachMount_CleanupEmptyGroup(mount, logger, groupAddedToBox));

      myLockMountsGroupedByAvailabilityLocked.Enter();
      try {
        int nInsertNewGroupAtIndex;
        Init_ForEachMount_TryAddToExistingGroup(lifetime, mount, logger, groupAddedToBox, out nInsertNewGroupAtIndex);
        // A null box means no existing group with this priority accepted the mount.
        if (groupAddedToBox.Value == null) {
          Init_ForEachMount_AddToNewGroup(lifetime, mount, nInsertNewGroupAtIndex, groupAddedToBox);
        }
      } finally {
        myLockMountsGroupedByAvailabilityLocked.Exit();
      }

      if (mySelfCheckControl.OptionIsSelfCheckOn) {
        myLockMountsGroupedByAvailabilityLocked.Enter();
        try {
          AssertConsistentSlow();
        } finally {
          myLockMountsGroupedByAvailabilityLocked.Exit();
        }
      }
    }

    private void Init_ForEachMount_TryAddToExistingGroup(Lifetime lifetime, ISettingsStorageMountPoint mount, ILogger logger, Boxed<IIsAvailableOptimizedGroup> groupAddedToBox, out int nInsertNewGroupAtIndex) {
      var mountPriority = mount.Priority;
      // The result either gives a hit index somewhere among the groups with this priority or gives
      // an index at which to insert.
      var findResult = myMountsGroupedByAvailabilityLocked.BinarySearch(mountPriority, myFGetGroupPriority);
      try {
        if (findResult.IsHit) {
          // Getting ready for adding into an existing group, if applicable

          // Start from the "leftmost" item with this priority (not only the one we hit)
          int nIdx = findResult.HitIndex;
          // A hit can land in the middle of a run of equal priorities. For example, with
          // priorities [1,2,2,2,3] and a hit at index 2, the index steps down to 0 and is then
          // raised to 1, the start of the run.
          while (nIdx >= 0 && myMountsGroupedByAvailabilityLocked[nIdx].Priority == mountPriority) { --nIdx; }
          // Move to the first one we've hit but did not actually check
          ++nIdx;

          // Tries each group in the run from left to right; the first group that accepts the mount
          // receives it.
          while (nIdx < myMountsGroupedByAvailabilityLocked.Count && myMountsGroupedByAvailabilityLocked[nIdx].Priority == mountPriority) {
          // From there, go up until we run out of groups with this priority
            var group = myMountsGroupedByAvailabilityLocked[nIdx].AvailabilityGroup;
            if (group.TryAddItem(lifetime, mount, mount.IsAvailable)) {
              groupAddedToBox.Value = group;
              break;
            } else {// This group did not accept the mount, try the groups with the same priority after it
              ++nIdx;
            }
          }
        }
      } catch (Exception ex) {
        // A failure is logged; if the logger does not throw, the insertion index below is still
        // returned and the caller can fall back to a new group.
        logger.LogOrThrowException(ex, new AlgorithmExorigin());
      }
      nInsertNewGroupAtIndex = findResult.InsertAtIndex;
    }

    private void Init_ForEachMount_AddToNewGroup(Lifetime lifetime, ISettingsStorageMountPoint mount, int nInsertNewGroupAtIndex, Boxed<IIsAvailableOptimizedGroup> groupAddedToBox) {
      // At this point we have determined that there is no existing group with the same availability
      // function and same priority as the current mount. Let's create a group for it.
      var optimization = mount.IsAvailable as IIsAvailableOptimization;
      // An availability check that offers its own optimization builds the group; otherwise a
      // default group is made around this single mount.
      IIsAvailableOptimizedGroup newGroup = optimization != null ? optimization.CreateEmptyGroup() : new DefaultIsAvailableOptimizedGroup(mount, mount.IsAvailable);
      if (!newGroup.TryAddItem(lifetime, mount, mount.IsAvailable)) {
        // If the fresh group rejects its first item, the failure is logged and a default group is
        // used instead.
        Logger.LogException(new InvalidOperationException("A newly-created optimization group failed to accept the item it's been created for."));
        newGroup = new DefaultIsAvailableOptimizedGroup(mount, mount.IsAvailable);
        newGroup.TryAddItem(lifetime, mount, mount.IsAvailable);
      }
      groupAddedToBox.Value = newGroup;
      // Insert should preserve sorted order
      myMountsGroupedByAvailabilityLocked.Insert(nInsertNewGroupAtIndex, new MountsGrouped { AvailabilityGroup = newGroup, Priority = mount.Priority });
      // Invalidates the readers' snapshot so that the next FilterMountsByContext call sees the new
      // group.
      myMountsGroupedByAvailabilityLockFree = null;
    }

    private void Init_ForEachMount_CleanupEmptyGroup(ISettingsStorageMountPoint mount, ILogger logger, Boxed<IIsAvailableOptimizedGroup> groupAddedToBox) {
      var mountPriority = mount.Priority;
      // Cleanup of empty groups
      myLockMountsGroupedByAvailabilityLocked.Enter();
      try {
        try {
          var findResult = myMountsGroupedByAvailabilityLocked.BinarySearch(mountPriority, myFGetGroupPriority);
          if (findResult.IsHit) {
            // We have to search now

            // First, find the rightmost item with given priority
            int nIdx = findResult.HitIndex;
            // Moves past the end of the run and then steps back one to reach its last group. For
            // example, with priorities [1,2,2,3] and a hit at index 1, the index reaches 3 and
            // then becomes 2.
            while (nIdx < myMountsGroupedByAvailabilityLocked.Count && myMountsGroupedByAvailabilityLocked[nIdx].Priority == mountPriority) { ++nIdx; }
            // Move to the first one we've hit but did not actually check
            --nIdx;

            // Scanning from right to left means that removing the group at nIdx does not shift the
            // lower indices that are still to be visited.
            while (nIdx >= 0 && myMountsGroupedByAvailabilityLocked[nIdx].Priority == mountPriority) {
              // Group with the specified priority and, maybe, account of availability

              // Find the group that actually received the mount
              if (myMountsGroupedByAvailabilityLocked[nIdx].AvailabilityGroup == groupAddedToBox.Value) {
                var isGroupEmpty = true;
                // Enumerating only the first element is enough to show that the group is not
                // empty.
                foreach (var m in myMountsGroupedByAvailabilityLocked[nIdx].AvailabilityGroup.Items) {
                  isGroupEmpty = false;
                  break;
                }
                if (isGroupEmpty) {
                  myMountsGroupedByAvailabilityLocked.RemoveAt(nIdx);
                  myMountsGroupedByAvailabilityLockFree = null;
                }
              }

              --nIdx;
            }
          }
        } catch (Exception ex) {
          logger.LogAlgorithmError(ex);
        }
      } finally {
        myLockMountsGroupedByAvailabilityLocked.Exit();
      }
    }

    [NotNull]
    public IEnumerable<ISettingsStorageMountPoint> FilterMountsByContext([NotNull] IDataContext context) {
      if (context == null) throw new ArgumentNullException("context");

      // The snapshot field is read once; the lock is taken only when it is null, and it is checked
      // again inside the lock so that only one array gets built.
      var grouped = myMountsGroupedByAvailabilityLockFree;
      if (grouped == null) {
        myLockMountsGroupedByAvailabilityLocked.Enter();
        try {
          grouped = myMountsGroupedByAvailabilityLockFree ?? (myMountsGroupedByAvailabilityLockFree = myMountsGroupedByAvailabilityLocked.ToArray());
        } finally {
          myLockMountsGroupedByAvailabilityLocked.Exit();
        }
      }

      // Each group appends the mounts that are available in this context, so the results come out
      // in ascending priority order. If one group throws and the logger does not rethrow, the loop
      // goes on with the next group.
      var result = new List<ISettingsStorageMountPoint>();
      for (var idx = 0; idx < grouped.Length; ++idx) {
        try {
          grouped[idx].AvailabilityGroup.EvaluateItems(result, context);
        } catch (Exception ex) {
          myLogger.LogOrThrowException(ex, new AlgorithmExorigin());
        }
      }

      // Not cacheing, since we don't have to
      return result;
    }

    /// <summary>
    /// A shared instance with a read-only, permanently empty collection and no groups, so
    /// FilterMountsByContext returns an empty list.
    /// </summary>
    public static readonly SettingsStorageMountPoints Empty = new SettingsStorageMountPoints();

    private SettingsStorageMountPoints() {
      MountPoints = CollectionValidator.EnsureReadonly<ISettingsStorageMountPoint>(new ListEvents<ISettingsStorageMountPoint>(EternalLifetime.Instance, "EmptyMountPointsList"), new StandardPreconditions.ReadonlyToken("Forever empty."));
      EnumMountPointsLiveOrdered = EmptyList<ISettingsStorageMountPoint>.InstanceList;
    }

    /// <summary>
    /// Runs with the spin lock held. It is skipped once the component lifetime has ended, and it
    /// reports problems through assertions rather than by throwing.
    /// </summary>
    void AssertConsistentSlow() {
      Func<double, ISettingsStorageMountPoint, double> functionAssertMonotonous = null;

      if (myLifetimeComponent.IsTerminated) {
        return;
      }

      // Check 1: items in this.MountPoints are exactly the same as all items in
      // the arrays in myMountsGroupedByAvailabilityLocked

      // 0. check no empty group
      if (myMountsGroupedByAvailabilityLocked.Any(grouped => grouped.AvailabilityGroup.Items.IsEmpty())) {
        myLogger.LogAssertion(new InvalidOperationException("There're empty availability groups left after modification."));
      }

      // 1. dump all mounts
      var allgroupedMounts = myMountsGroupedByAvailabilityLocked.SelectMany(grouped => grouped.AvailabilityGroup.Items).Cast<ISettingsStorageMountPoint>().ToList();
      // 2. Assert that items in this.MountPoints and those in myMountsGrouped* are indeed equivalent
      myLogger.Catch(
        () => allgroupedMounts.AssertEquivalentTo(MountPoints),
        new AssertionExorigin()
      );

      // 3. check that:
      //  3a. Appropriate priority for each group
      myMountsGroupedByAvailabilityLocked.ForEach(grouped => grouped.AvailabilityGroup.Items.Cast<ISettingsStorageMountPoint>().ForEach(mount => {
        if (mount.Priority != grouped.Priority) {
          myLogger.LogAssertion(new InvalidOperationException("Mount priotity does not agree to the group priority."));
        }
      }));
      //  3b. monotonous increase by priority
      if (allgroupedMounts.Any()) 
        allgroupedMounts.Skip(1).Aggregate(allgroupedMounts.First().Priority, functionAssertMonotonous ?? (functionAssertMonotonous = (prev, mount) => {
          if (prev > mount.Priority) {
            myLogger.LogAssertion(new InvalidOperationException("The priority is not monotonous."));
          }
          return mount.Priority;
        }));
    }

    /// <summary>
    /// Pairs a group with its priority; the copy kept here is what the binary searches compare.
    /// </summary>
    struct MountsGrouped {
      public IIsAvailableOptimizedGroup AvailabilityGroup;
      public double Priority;
    }

    /// <summary>
    /// Decides whether AssertConsistentSlow runs around each mount change; only the subclasses
    /// below set the flag.
    /// </summary>
    public class SelfCheckControl {
      public readonly bool OptionIsSelfCheckOn;

      protected SelfCheckControl(bool optionIsSelfCheckOn) {
        OptionIsSelfCheckOn = optionIsSelfCheckOn;
      }
    }

    [ShellComponent]
    public class SelfCheckControlOffForNormalRuntime : SelfCheckControl {

      public SelfCheckControlOffForNormalRuntime()
        : base(optionIsSelfCheckOn: false) {}
    }

    public class SelfCheckControlOn : SelfCheckControl {
      public SelfCheckControlOn()
        : base(optionIsSelfCheckOn: true) {}
    }

  }
}
