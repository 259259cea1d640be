/*
 * Keeps the state behind an options dialog: a nested settings transaction that collects the user's
 * edits, a clean snapshot transaction made right after each revert of it, and bindings of that
 * snapshot to each settings layer. A background dispatcher thread counts pending changes by
 * diffing the snapshot against the change transaction, coalescing bursts of change notifications
 * and posting the count to the main thread. Commit and Revert end by firing EverythingWasReset,
 * which reverts the change transaction, replaces the snapshot and recounts. CommitToContext writes
 * the diff into one chosen layer instead of the default store. A shared spin lock makes teardown
 * wait for a background recount that is still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Special;


namespace JetBrains.UI.Options.OptionsDialog2
{
	public class OptionsModel
	{
    [NotNull] public readonly OptionPagesTree OptionPagesTree;
	  private readonly Lifetime myLifetime;
    [NotNull] public readonly ISettingsStore SettingsStore;
    [NotNull] public readonly ISignal<BeforeCommitEventArgs> BeforeCommit;
    [NotNull] public readonly IProperty<OptionsPageDescriptor> SelectPageRequested;
    [NotNull] public readonly IProperty<UserFriendlySettingsLayer> SelectLayerRequested;
    [NotNull] public readonly ISignal<OptionsPageDescriptor> PageSelected;

    /// <summary>
    /// Number of diff actions between the clean snapshot and the change transaction, for the
    /// selected layer or application-wide; starts at 0.
    /// </summary>
    [NotNull] public readonly IProperty<int> PendingChangesCount;

    /// <summary>
    /// Holds every edit made in the dialog; it is reverted on each reset, so it only ever carries
    /// edits made since the last Commit or Revert.
    /// </summary>
    [NotNull] private readonly ISettingsStoreInTransaction mySettingsStoreTransactionForChanges;
    /// <summary>
    /// Per layer, the clean snapshot bound to that layer's mount points; entries are added from the
    /// constructor for each snapshot and layer pair.
    /// </summary>
    [NotNull] private readonly IDictionary<UserFriendlySettingsLayer, IContextBoundSettingsStoreLive> myMapLayerToItsClearTransaction =
      new Dictionary<UserFriendlySettingsLayer, IContextBoundSettingsStoreLive>();
    [NotNull] public readonly UserFriendlySettingsLayers SettingsLayers;

    [NotNull] private readonly JetDispatcher DispatcherMainThread = JetDispatcher.CurrentDispatcher;
    /// <summary>
    /// Current clean snapshot; replaced on each reset, and read by RecalculatePendingChangesCount
    /// and CommitToContext as the "before" side of the diff.
    /// </summary>
    [NotNull] private IProperty<ISettingsStoreInTransaction> mySettingsStoreTransactionCleanSnapshot;
    /// <summary>
    /// Each Next call ends the previous snapshot's lifetime, so the old snapshot transaction is
    /// dropped before the new one is made.
    /// </summary>
    [NotNull] private readonly SequentialLifetimes mySequenceSettingsStoreTransactionCleanSnapshots;
    [NotNull] public readonly ISimpleSignal EverythingWasReset;
    [NotNull] public readonly IComponentContainer ContainerForPageViews;
    [NotNull] private readonly ILogger myLogger;

    public OptionsModel([NotNull] Lifetime lifetime, [NotNull] ISettingsStore settingsStore,
      [NotNull] IOptionPagesList optionpages,
      [NotNull] IComponentContainer containerForPageViews,
      [NotNull] ILogger logger)
		{
			if (lifetime == null) throw new ArgumentNullException("lifetime");
			if (settingsStore == null) throw new ArgumentNullException("settingsStore");
			if (optionpages == null) throw new ArgumentNullException("optionpages");
      if (containerForPageViews == null) throw new ArgumentNullException("containerForPageViews");
      if (logger == null) throw new ArgumentNullException("logger");

      myLifetime = lifetime;
      SettingsStore = settingsStore;
			OptionPagesTree = new OptionPagesTree(optionpages.GetOptionPages());
      ContainerForPageViews = containerForPageViews;
      myLogger = logger;

      EverythingWasReset = new SimpleSignal(lifetime, "EverythingWasReset");
      BeforeCommit = new Signal<BeforeCommitEventArgs>(lifetime, "BeforeCommit");

      SelectPageRequested = new Property<OptionsPageDescriptor>(lifetime, "SelectPageRequested");
      PageSelected = new Signal<OptionsPageDescriptor>(lifetime, "PageSelected");
      SelectLayerRequested = new Property<UserFriendlySettingsLayer>(lifetime, "SelectLayerRequested");

      var lockSyncBackgroundThread = new SpinWaitLockRef();

      // Transaction-related subscriptions and the change transaction live on this nested lifetime,
      // which the background job checks before it starts.
      var lifetimeTransaction = Lifetimes.Define(lifetime).Lifetime;
      // Taking and at once releasing the lock at termination makes teardown wait until a
      // background recount holding it lets go.
      lifetime.AddAction(() => lockSyncBackgroundThread.Push().Dispose());

      {
        // Three transaction. First is a nested transaction to the main one - it holds all actual changes made by user. Then second holds copy of the main store so we can later check/compare two of them - it has to be destroyed and fresh one created on every original data change. Third one is for SettingsLayers, semantic diff between second and first gives us actual options diff script.

        // Main transaction for all changes - will eventually get to permanent storages on OK/Apply button
        mySettingsStoreTransactionForChanges = settingsStore.CreateNestedTransaction(lifetimeTransaction,
          "Options Dialog Changes not yet Applied");

        // We need new snapshot of the store every time when original store gets asynchronously changed
        mySettingsStoreTransactionCleanSnapshot =
          new Property<ISettingsStoreInTransaction>(lifetime, "SettingsStoreTransactionCleanSnapshot");
        mySequenceSettingsStoreTransactionCleanSnapshots = new SequentialLifetimes(lifetimeTransaction);
        Action setNewSnapshot_OrUpdateSettingsView = () => mySequenceSettingsStoreTransactionCleanSnapshots.Next(
          lifeCleanSnapshot =>
          {
            // The snapshot transaction gets its own nested lifetime, so it ends when the next Next
            // call ends lifeCleanSnapshot.
            var lifetimeUntilNextSnapshot = Lifetimes.Define(lifeCleanSnapshot).Lifetime;
            // Same lock handshake as for the whole model, so a snapshot is not torn down while a
            // background diff is reading it.
            lifeCleanSnapshot.AddAction(() => lockSyncBackgroundThread.Push().Dispose());

            // Reverting first means the fresh snapshot is made without any dialog edits.
            mySettingsStoreTransactionForChanges.RevertTransaction();
            {
              // New separate transaction aside from main transaction for changes. We need this to be separate transaction so we can compute the diffing script.
              mySettingsStoreTransactionCleanSnapshot.Value = mySettingsStoreTransactionForChanges
                .CreateNestedTransaction(lifetimeUntilNextSnapshot, "Without Options Dialog Changes");
            }
          });
        // Every later reset rebuilds the snapshot; the direct call below builds the first one, so
        // Value is set before anything reads it.
        EverythingWasReset.Advise(lifetimeTransaction, setNewSnapshot_OrUpdateSettingsView);
        setNewSnapshot_OrUpdateSettingsView();

        SettingsLayers = new UserFriendlySettingsLayers(lifetime, mySettingsStoreTransactionForChanges);

        // For every snapshot and every available layer, map the layer to the snapshot bound to its
        // live mount points; each entry is tied to lifeLayer, which is nested in the snapshot's
        // lifetime.
        mySettingsStoreTransactionCleanSnapshot.ForEachValue_NotNull(lifetime,
          (lifeStoreClean, storeClean) =>
            SettingsLayers.AvailableLayers.ForEachItem(lifeStoreClean,
              (lifeLayer, layer) => myMapLayerToItsClearTransaction.Add(lifeLayer, layer,
                storeClean.BindToMountPoints(lifeLayer, layer.SettingsStoreContext.InvolvedMountPointsLive,
                  PropertyBinding.Null<ISettingsStorageMountPoint>()))));
      }

      {
        PendingChangesCount = new Property<int>(lifetime, "PendingChangesCount", 0);

        var lifetimeChangesCounter = Lifetimes.Define(lifetime, "OptionsDialogPendingChangesCounter").Lifetime;
        // A dedicated thread keeps diffing off the main thread; its results are posted back
        // through DispatcherMainThread.
        var dispatcherChangesCounter = JetDispatcher.CreateDispatcherThread(lifetime, "OptionsDialogPendingChangesCounter");
        dispatcherChangesCounter.BeginInvoke(lifetime,
          "CreateChangesCountingGevent",
          () =>
          {
            // Checked once before waiting for the lock and again after, since the dialog may close
            // in between.
            if (lifetimeChangesCounter.IsTerminated)
              return;

            using (lockSyncBackgroundThread.Push())
            {
              if (lifetimeChangesCounter.IsTerminated || lifetimeTransaction.IsTerminated)
                return;

              // Incoming fires within 0.1 s are grouped into one Outgoing, so a burst of edits
              // triggers one recount instead of one per change.
              var host = new GroupingEventHost(lifetimeChangesCounter, false);
              var eventSettingsTransactionChanged = host.CreateEvent(lifetimeChangesCounter,
                "OptionsDialogPendingChangesCounter",
                TimeSpan.FromSeconds(0.1));
              eventSettingsTransactionChanged
                .FireIncoming(); // This initial event fire effectively recalculates PendingChangesCount on its own (there is no diff for the new empty transaction)

              // Every Changed notification of the change transaction feeds the grouping event for
              // as long as the counter lifetime lasts.
              mySettingsStoreTransactionForChanges.Changed.FlowInto(lifetimeChangesCounter,
                eventSettingsTransactionChanged.Incoming);
              // The recount holds the lock for its whole run, which is what the teardown
              // handshakes wait on.
              eventSettingsTransactionChanged.Outgoing.Advise(lifetimeChangesCounter,
                () => lockSyncBackgroundThread.Push().WithDispose(push => RecalculatePendingChangesCount(lifetimeChangesCounter))
                );
            }
          });
      }

      // After Commit or Revert the count is rebuilt straight away on the firing thread instead of
      // waiting for the grouped background event.
      EverythingWasReset.Advise(lifetime, () => RecalculatePendingChangesCount(lifetime));
    }

	  /// <summary>
	  /// Main-thread entry point; it diffs synchronously against the model lifetime and then posts
	  /// the count.
	  /// </summary>
	  public void RecalculatePendingChangesCount()
	  {
      DispatcherMainThread.AssertAccess();
	    RecalculatePendingChangesCount(myLifetime);
	  }

    /// <summary>
    /// Binds both the change transaction and the clean snapshot to the same scope, diffs them and
    /// stores the action count; for example, three diff actions make PendingChangesCount 3.
    /// </summary>
    private void RecalculatePendingChangesCount([NotNull] Lifetime lifetimeChangesCounter)
    {
      if (lifetimeChangesCounter == null) throw new ArgumentNullException("lifetimeChangesCounter");

      // Bind [current transaction with changes] settings store to specific Mount Point (e.g. cache store of specific project or application dir web settings file)
      IContextBoundSettingsStore storeNow, storeAtTransactionStart;
      // Null when no layer is requested or the layer has no characteristic mount; then the diff
      // covers the whole application-wide context.
      var selectedLayer = SelectLayerRequested.Value?.Id.CharacteristicMount;
      if (selectedLayer == null)
      {
        storeNow =
          mySettingsStoreTransactionForChanges.BindToContextTransient(ContextRange.ApplicationWide);
        storeAtTransactionStart =
          mySettingsStoreTransactionCleanSnapshot.Value.BindToContextTransient(ContextRange.ApplicationWide);
      }
      else
      {
        storeNow = mySettingsStoreTransactionForChanges.BindToMountPoints(new[] {selectedLayer},
          null, BindToContextFlags.Normal);
        storeAtTransactionStart = mySettingsStoreTransactionCleanSnapshot.Value.BindToMountPoints(new[] {selectedLayer},
          null, BindToContextFlags.Normal);
      }

      var diff = OptionsSettingsDiffScript.Emit(storeAtTransactionStart, storeNow, myLogger);

      int nChangedItems = diff.Count;
      // Takes effect on the main thread, and only while the given lifetime is still alive.
      DispatcherMainThread.BeginOrInvoke(lifetimeChangesCounter,
        $"SetValue({PendingChangesCount.Id})", () => PendingChangesCount.SetValue(nChangedItems));
    }




    /// <summary>
    /// Returns false, committing nothing, when any page reports failure; otherwise commits the
    /// edits and resets the dialog state.
    /// </summary>
    public bool Commit()
    {
	    if (!CommitOptionPagesViewModels())
		    return false;

			mySettingsStoreTransactionForChanges.CommitTransaction();
      EverythingWasReset.Fire();
		  return true;
    }

    [Guard(Rgc.Guarded)]
    private bool CommitOptionPagesViewModels()
    {
		    // Handlers of BeforeCommit add the pages that could not save their view state to this
		    // list.
		    var e = new BeforeCommitEventArgs();
			  BeforeCommit.Fire(e);
			  if (e.PagesFailedToCommit.Any())
			  {
			    // The first failed page is requested for display so the user sees where the commit
			    // stopped.
			    this.SelectPageRequested.Value = e.PagesFailedToCommit.First();
				  return false;
			  }
	    return true;
    }

    public void Revert()
    {
      mySettingsStoreTransactionForChanges.RevertTransaction();
      EverythingWasReset.Fire();
    }




    /// <summary>
    /// We'll assume that it's guaranteed that AvailableLayers and its values have Settings Store Context. See <see cref="SettingsLayerAvailabilityConditions.IfAvailable_MustHaveMountPointOfOneOfThe"/>.
    /// </summary>
    internal static readonly bool OptionIsForcingWriteOfDefaultValuesOnSaveTo = true; /* we have to assign to extra variable or ReSharper says it is a constant value only */
    /// <summary>
    /// The default layer falls back to Commit. Any other layer gets the application-wide diff
    /// replayed onto its writable mount, after the edits are reverted from the change transaction.
    /// </summary>
    public bool CommitToContext([NotNull] UserFriendlySettingsLayer ctx, [NotNull] IProgressIndicator progress)
    {
      if (ctx == null) throw new ArgumentNullException("ctx");
      if (progress == null) throw new ArgumentNullException("progress");

      if (ctx.IsDefault)
        return Commit();

      // Same page veto as Commit, run before any diff is taken so a failing page leaves the edits
      // untouched.
      if (!CommitOptionPagesViewModels())
        return false;

      {
        IContextBoundSettingsStore storeNow =
          mySettingsStoreTransactionForChanges.BindToContextTransient(ContextRange.ApplicationWide);
        IContextBoundSettingsStore storeAtTransactionStart =
          mySettingsStoreTransactionCleanSnapshot.Value.BindToContextTransient(ContextRange.ApplicationWide);

        // The diff must be taken before the revert below, since after it storeNow would match the
        // snapshot.
        List<OptionsSettingsDiffScript.IScriptAction> diff = OptionsSettingsDiffScript.Emit(storeAtTransactionStart, storeNow, myLogger);
        // Revert changes at main transaction to preserve its nature as cache
        mySettingsStoreTransactionForChanges.RevertTransaction();

        IContextBoundSettingsStoreLive storeTarget = ctx.SettingsStoreContext;
        if (OptionIsForcingWriteOfDefaultValuesOnSaveTo)
        {
          // Single throws unless exactly one mount of the target context is writable.
          ISettingsStorageMountPoint mountTarget = storeTarget.InvolvedMountPoints
                                                              .Single(mount => (mount.Flags & MountPointFlags.IsWritable) != MountPointFlags.None);

          // Each action runs through the logger's error catch, so one failing action is reported
          // while the rest are still applied.
          diff.ForEach(action => myLogger.CatchAsOuterDataError(
            () => action.Execute(mountTarget, isForcingWriting: true, transaction: storeTarget.SettingsStore.MountingPointsTransaction, logger: myLogger)
              ));
        }
        else
        {
          // Merge result into the target layer store
          diff.ForEach(action => myLogger.CatchAsOuterDataError(
            () => action.Execute(storeTarget)
              ));
        }
      }

      // Like Commit, ends by committing and firing the reset that builds a fresh snapshot and
      // recount.
      mySettingsStoreTransactionForChanges.CommitTransaction();
      EverythingWasReset.Fire();
      return true;
    }




    /// <summary> Gets associated clean transaction for passed <see cref="UserFriendlySettingsLayer"/> </summary> 
    [NotNull]
    public IContextBoundSettingsStoreLive GetCleanTransactionForLayer([NotNull] UserFriendlySettingsLayer layer)
    {
      if (layer == null) throw new ArgumentNullException("layer");

      // Only layers mapped for the current snapshot are found; any other layer fails the lookup
      // with the given message.
      return myMapLayerToItsClearTransaction.GetValue(layer, "There is no such layer in this Options model.");
    }


  	public class BeforeCommitEventArgs
		{
			/// <summary>
			/// Starts empty with capacity 0; an empty list after BeforeCommit means every page
			/// accepted the commit.
			/// </summary>
			public readonly List<OptionsPageDescriptor> PagesFailedToCommit = new List<OptionsPageDescriptor>(0);
		}
	}
}
