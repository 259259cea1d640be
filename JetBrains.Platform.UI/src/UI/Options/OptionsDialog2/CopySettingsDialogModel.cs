/*
 * Loads settings from a chosen source into a private in-memory storage on a background thread,
 * shows them as a checkable tree, and copies the checked subtrees into a layer or a file. The
 * constructor posts the load to the dispatcher. The worker fills myMountWithData, builds tree
 * items under a lock on the instance, and posts the items and any collected error back to the
 * thread that started the load. WriteToLayer and WriteToFile both go through WriteCore, which
 * reads Tree and myMountWithData, copies only the selected keys into a fresh storage and hands it
 * to a target SettingsSourceModel. Load and write failures end up in Error instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.Communication;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.src.Settings.ImportExport.Model;
using JetBrains.Util;

namespace JetBrains.UI.Options.OptionsDialog2
{
  public class CopySettingsDialogModel
  {
    // This field is guarded by mySequenceMountWithData.
    [CanBeNull] private ISettingsStorageMountPoint myMountWithData;

    /// <summary>
    /// Cleared when a load starts, then set from the posted load result or at the end of WriteCore;
    /// null means no failure has been recorded.
    /// </summary>
    public readonly IProperty<System.Exception> Error;
    /// <summary>
    /// RootItems stays null until a load completes, and WriteCore refuses to copy while it is null.
    /// </summary>
    public readonly SettingsSnapshotTreeModel Tree;

    // Sequential lifetimes are to provide proper ordering in cases when successive calls to setters are actually asynchronous (e.g. reading from store).
    private readonly SequentialLifetimes mySequenceWriteTo;
    private readonly SequentialLifetimes mySequenceMountWithData;

    /// <summary>
    /// Taken from the source model; each write creates its target SettingsSourceModel over this
    /// store.
    /// </summary>
    private readonly ISettingsStore mySettingsStore;
    private readonly WebProxySettingsReader myWebProxySettingsReader;

    public CopySettingsDialogModel([NotNull] Lifetime lifetime, [NotNull] SettingsSourceModel source, bool isAllSelectedInitially, [NotNull] IThreading threading, [NotNull] WebProxySettingsReader webProxySettingsReader)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (source == null)
        throw new ArgumentNullException("source");
      if (threading == null)
        throw new ArgumentNullException("threading");
      if (webProxySettingsReader == null)
        throw new ArgumentNullException("webProxySettingsReader");

      myWebProxySettingsReader = webProxySettingsReader;

      Error = new Property<System.Exception>(lifetime, "Error");

      mySettingsStore = source.SettingsStore;
      Tree = new SettingsSnapshotTreeModel(lifetime);
      lifetime.AddAction( () =>
      {
        lock (this)
        {
          // Locking guarantees that in-progress initialization is actually completed before any use of the model.
        }
      });

      // It is fine to return now.
      // All modifications of the model take place in the main thread, so the very first such modification must succeed (if the lifetime isn't canceled);
      // therefore any errors (from e.g. store reading and filtering) can be reported virtually at any time after first modification(s).
      threading.Dispatcher.BeginInvoke(lifetime, "BeginReadFromSource", () => BeginReadFromSource(lifetime, source, isAllSelectedInitially));

      mySequenceWriteTo = new SequentialLifetimes(lifetime);
      mySequenceMountWithData = new SequentialLifetimes(lifetime);
    }

    private void BeginReadFromSource(Lifetime lifetime, SettingsSourceModel source, bool isAllSelectedInitially)
    {
      // Captured before switching to the worker, so the results are posted back to this thread and
      // not to the worker's.
      JetDispatcher dispatcherMain = JetDispatcher.CurrentDispatcher;

      Error.Value = null;
      // With RootItems null during a reload, WriteCore cannot copy stale items from the previous
      // load.
      Tree.RootItems.Value = null;

      ThreadManager.Instance.ExecuteTask(() =>
      {
        IList<SettingsSnapshotTreeModel.ItemModel> rootitems = null;

        // In Log mode exceptions are recorded instead of thrown, so every failure below is
        // collected and turned into one Error at the end.
        RecordingLogger logger = new RecordingLogger(RecordingLogger.LogOrThrowExceptions.Log, RecordingLogger.RecordOrPassMessages.Pass, JetBrains.Util.Logger.Interface, null, new[] { typeof(OuterWorldExorigin) });

        // Reset first so that, if creating the storage throws, the null check under the lock skips
        // building the tree.
        myMountWithData = null;
        try
        {
          // Next ends the lifetime of the storage from any previous load before creating a new
          // one, so only the latest imported storage stays alive.
          mySequenceMountWithData.Next(lifeMountWithData =>
          {
            ISettingsStorageSerializable storage = SettingsStorageFactory.CreateStorage(lifeMountWithData, "ImportedFromSource", logger);
            myMountWithData = new SettingsStorageMountPoint(storage, SettingsStorageMountPoint.MountPath.Default, MountPointFlags.None, 0, IsAvailable.Always);
          });
          source.ReadFromSelectedSource(myMountWithData, logger); // Internally, this can leave some settings in the storage provided even in case of a fatal error.
        }
        catch (System.Exception ex)
        {
          logger.LogAlgorithmError(ex);
        }

        // Same lock as the constructor's disposal action, so ending the lifetime waits for
        // snapshot and tree building to finish.
        lock (this)
        {
          try
          {
            ISettingsStorageMountPoint mountWithData = myMountWithData;
            if (mountWithData != null)
            {
              // Bound to this single mount point, so the snapshot holds only the data read from
              // the source.
              IContextBoundSettingsStore storeWithFixedRegistryContext = source.SettingsStore.BindToMountPoints(new[] { mountWithData }, null, BindToContextFlags.Normal);

              rootitems = SettingsSnapshotTreeModel.ItemModel.FetchItemsFromSnapshot(lifetime, storeWithFixedRegistryContext.GetSnapshot(null), isAllSelectedInitially);
            }
          }
          catch (System.Exception ex)
          {
            logger.LogAlgorithmError(ex);
          }

          System.Exception error = null;

          // All recorded exceptions are wrapped into one that carries the first one's message; for
          // example, a read failure followed by a tree failure gives the read failure's message,
          // with both inside the inner CompoundException.
          CompoundException logged = logger.CopyExceptionsAndClearCompound();
          if (logged != null)
            error = new System.Exception(logged.Exceptions.First().Message, logged);

          // Posting keeps Tree and Error modified only on the dispatcher thread; rootitems stays
          // null when nothing was mounted.
          dispatcherMain.BeginInvoke(lifetime, "SubmitReadFromSourceToModel", () =>
          {
            Tree.RootItems.Value = rootitems;
            Error.Value = error;
          });
        }
      }, ApartmentState.Unknown);
    }

    /// <summary>
    /// The target store is the one among the available stores whose id matches layerTo.
    /// </summary>
    public void WriteToLayer([NotNull] UserFriendlySettingsLayer layerTo)
    {
      if (layerTo == null)
        throw new ArgumentNullException("layerTo");

      WriteCore(target =>
      {
        target.SelectedSource.Value = SettingsSourceModel.SourceKind.Store;
        target.Store.SelectedStore.Value = target.Store.AvailableStores.GetLayerById(layerTo.Id);
      });
    }

    public void WriteToFile([NotNull] FileSystemPath fileTo)
    {
      if (fileTo == null)
        throw new ArgumentNullException("fileTo");

      WriteCore(target =>
      {
        target.SelectedSource.Value = SettingsSourceModel.SourceKind.FileStorage;
        target.FileStorage.FileStorageFilename.Value = fileTo.FullPath;
      });
    }

    private void WriteCore([NotNull] Action<SettingsSourceModel> FSetTarget)
    {
      if (FSetTarget == null)
        throw new ArgumentNullException("FSetTarget");

      // DefineNext ends the lifetime of the previous write before this one starts, so an earlier
      // write's target model and storage are terminated.
      mySequenceWriteTo.DefineNext((definition, lifetime) =>
      {
        SettingsSourceModel targetModel = new SettingsSourceModel(lifetime, mySettingsStore, myWebProxySettingsReader);
        FSetTarget(targetModel);

        RecordingLogger logger = new RecordingLogger(RecordingLogger.LogOrThrowExceptions.Log, RecordingLogger.RecordOrPassMessages.Pass, JetBrains.Util.Logger.Interface, null, new[] { typeof(OuterWorldExorigin) });
        try
        {
          IList<SettingsSnapshotTreeModel.ItemModel> rootitems = Tree.RootItems.Value;
          ISettingsStorageMountPoint mountSource = myMountWithData;
          // Both must be set; rootitems is null before a load completes or when the read mounted
          // nothing, and that case is reported through Error instead of being thrown.
          if (rootitems == null || mountSource == null)
          {
            System.Exception e = new InvalidOperationException("The data was not loaded from the source.");
            logger.LogOuterDataException(e);
          }
          else
          {
            // Selected keys are copied into a fresh storage first, so the target receives only the
            // checked subtrees and not all of the imported data.
            ISettingsStorageSerializable storageTarget = SettingsStorageFactory.CreateStorage(lifetime, "FilteredData", logger);
            ISettingsStorageMountPoint mountTarget = new SettingsStorageMountPoint(storageTarget, SettingsStorageMountPoint.MountPath.Default, MountPointFlags.None, 0, IsAvailable.Always);

            CopySelectedKeys(rootitems, mountSource, mountTarget, logger);

            targetModel.WriteToSelectedSource(mountTarget, logger);
          }
        }
        catch (System.Exception ex)
        {
          logger.LogAlgorithmError(ex);
        }

        CompoundException logged = logger.CopyExceptionsAndClearCompound();
        // Error is set only on failure; a successful write leaves any earlier value in place.
        if (logged != null)
          Error.Value = new System.Exception(logged.Exceptions.First().Message, logged);
      });
    }

    private void CopySelectedKeys(IList<SettingsSnapshotTreeModel.ItemModel> rootitems, ISettingsStorageMountPoint mountSource, ISettingsStorageMountPoint mountTarget, RecordingLogger logger)
    {
      // Each root item is guarded separately, so a failure in one is logged and the rest are still
      // copied.
      foreach (SettingsSnapshotTreeModel.ItemModel item in rootitems)
        logger.CatchAsAlgorithmError(() => CopySelectedKeys_Item(item, mountSource, mountTarget, logger));
    }

    private void CopySelectedKeys_Item(SettingsSnapshotTreeModel.ItemModel item, ISettingsStorageMountPoint mountSource, ISettingsStorageMountPoint mountTarget, RecordingLogger logger)
    {
      // A selected item copies its whole subtree without looking at how its children are selected;
      // an unselected item only descends. For example, an unselected A with a selected child B
      // copies B's subtree and nothing else of A.
      if (item.IsSelected.Value)
      {
        CopySelectedKeys_Item_CopyPhysicalSubtree(item, mountSource, mountTarget, logger);
      }
      else
      {
        foreach (SettingsSnapshotTreeModel.ItemModel child in item.Children)
          logger.CatchAsAlgorithmError(() => CopySelectedKeys_Item(child, mountSource, mountTarget, logger));
      }
    }

    private void CopySelectedKeys_Item_CopyPhysicalSubtree(SettingsSnapshotTreeModel.ItemModel item, ISettingsStorageMountPoint mountSource, ISettingsStorageMountPoint mountTarget, RecordingLogger logger)
    {
      // Turns the item's settings key into the raw key path that its entries are stored under.
      KeyPathComponents keypath = new KeyPathComponents(new List<KeyPathComponent>());
      JetBrains.Application.Settings.Store.Implementation.StoreToStorageTranslation.FillKeyPathComponents(keypath, item.Key.SettingsKey, null, logger, null);

      JetBrains.Application.Settings.ISettingsStorageMountPointEx.MountEnumRaw(mountSource, keypath, 0,
        (subpath, value) =>
        {
          // Each entry is written under its subpath with the first component replaced by a default
          // one; the original is restored after the write, so the subpath handed in by the
          // enumeration is left unchanged.
          KeyPathComponent componentRemoved = subpath.Components[0];
          subpath.Components[0] = new KeyPathComponent();
          JetBrains.Application.Settings.ISettingsStorageMountPointEx.MountSetRaw(mountTarget, subpath, value, null, logger);
          subpath.Components[0] = componentRemoved;
        }, null, logger);
    }
  }
}
