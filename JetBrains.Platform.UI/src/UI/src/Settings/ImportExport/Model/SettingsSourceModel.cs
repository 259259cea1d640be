/*
 * Copies settings between a caller's mount point and one of three sources: a user-facing settings
 * layer, a hand-picked set of the store's raw mount points, or an XML settings file. The outer
 * class builds one AllModesCommon first and hands that same instance to all three mode objects, so
 * the append/replace choice and the key prefilter apply to whichever mode runs.
 * ReadFromSelectedSource and WriteToSelectedSource look at SelectedSource and call the matching
 * mode's Read or Write. Each mode checks its own inputs and reports a bad selection through
 * logger.LogOrThrowException, returning without copying when that call does not throw. Reads
 * honour the shared key prefilter, while every write path passes a null prefilter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using JetBrains.Application.Communication;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetBrains.Util.dataStructures;
using JetBrains.Annotations;

namespace JetBrains.UI.src.Settings.ImportExport.Model
{
  /// <summary>
  /// Holds information about the source of imports and exports, used by the <see cref="SettingsImporterExporterWindow"/>.
  /// </summary>
  /// <remarks>
  /// Several subobjects are used to allow separation of concerns and to prevent the class becoming too complicated.
  /// All combinations of the options should be supported by any of the import/export programs.
  /// </remarks>
  /// <seealso cref="SettingsImporterExporterWindow"/>
  public class SettingsSourceModel
  {
    /// <summary>
    /// Chooses which of Store, MountingPoint or FileStorage the two dispatch methods call.
    /// </summary>
    [NotNull]
    public readonly IProperty<SourceKind> SelectedSource;

    [NotNull]
    public readonly StoreMode Store;

    [NotNull]
    public readonly MountingPointMode MountingPoint;

    [NotNull]
    public readonly FileStorageMode FileStorage;

    /// <summary>
    /// One shared instance, also held by each mode, so options set here reach every mode.
    /// </summary>
    [NotNull]
    public readonly AllModesCommon Common;

    /// <summary>
    /// The same store handed to the mode constructors.
    /// </summary>
    [NotNull]
    public readonly ISettingsStore SettingsStore;

    public SettingsSourceModel([NotNull] Lifetime lifetime, [NotNull] ISettingsStore store, [NotNull] WebProxySettingsReader webProxySettingsReader)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (store == null) throw new ArgumentNullException("store");
      if (webProxySettingsReader == null) throw new ArgumentNullException("webProxySettingsReader");

      SettingsStore = store;

      // Built first because each mode constructor throws on a null AllModesCommon.
      Common = new AllModesCommon(lifetime);
      Store = new StoreMode(lifetime, store, Common);
      MountingPoint = new MountingPointMode(lifetime, store, Common);
      // FileStorageMode receives only the store's MountingPointsTransaction as read at
      // construction, not the store itself.
      FileStorage = new FileStorageMode(lifetime, webProxySettingsReader, store.MountingPointsTransaction, Common);

      SelectedSource = new Property<SourceKind>(lifetime, "SelectedSource");
    }

    /// <summary>
    /// Execute the read from the selected source using the selected mode.
    ///  <param name="mountReadInto">into the provided mount point.</param>
    /// </summary>
    public void ReadFromSelectedSource([NotNull] ISettingsStorageMountPoint mountReadInto, [NotNull] ILogger logger)
    {
      if (mountReadInto == null) throw new ArgumentNullException("mountReadInto");
      if (logger == null) throw new ArgumentNullException("logger");

      // Only a value outside the three SourceKind members reaches the default branch; if
      // LogOrThrowException logs instead of throwing, the method returns with nothing copied.
      switch (SelectedSource.Value)
      {
        case SourceKind.Store:
          Store.Read(mountReadInto, logger);
          break;
        case SourceKind.MountingPoint:
          MountingPoint.Read(mountReadInto, logger);
          break;
        case SourceKind.FileStorage:
          FileStorage.Read(mountReadInto, logger);
          break;
        default:
          var ex = new InvalidOperationException("Unexpected selected source kind.");
          logger.LogOrThrowException(ex, new AssertionExorigin());
          break;
      }
    }

    /// <summary>
    /// Execute the write to the selected source using the selected mode.
    /// <param name="mountWriteFrom">from the provided mount point.</param> 
    /// </summary>
    /// <exception cref="ArgumentNullException">if any of the arguments is null.</exception>
    /// <exception cref="InvalidOperationException">if an unexpected selection is made or no settings store context or source available/selected.</exception>
    public void WriteToSelectedSource([NotNull] ISettingsStorageMountPoint mountWriteFrom, [NotNull] ILogger logger)
    {
      if (mountWriteFrom == null) throw new ArgumentNullException("mountWriteFrom");
      if (logger == null) throw new ArgumentNullException("logger");

      // Same dispatch as the read path, but each mode copies in the opposite direction, out of
      // mountWriteFrom.
      switch (SelectedSource.Value)
      {
        case SourceKind.Store:
          Store.Write(mountWriteFrom, logger);
          break;
        case SourceKind.MountingPoint:
          MountingPoint.Write(mountWriteFrom, logger);
          break;
        case SourceKind.FileStorage:
          FileStorage.Write(mountWriteFrom, logger);
          break;
        default:
          var ex = new InvalidOperationException("Unexpected selected source kind.");
          logger.LogOrThrowException(ex, new AssertionExorigin());
          break;
      }
    }

    /// <summary>
    /// Copies between the caller's mount point and the settings store context of the layer picked
    /// from AvailableStores.
    /// </summary>
    public class StoreMode
    {
      [NotNull]
      private readonly AllModesCommon myAllModesCommon;

      [NotNull]
      public readonly UserFriendlySettingsLayers AvailableStores;

      /// Never null.
      public readonly IProperty<UserFriendlySettingsLayer> SelectedStore;

      /// <summary>
      /// When true, a read binds to mountReadInto alone; when false, it also binds every
      /// non-writable mount point of the selected store.
      /// </summary>
      public readonly IProperty<bool> IsReadingDefaultsFromSource;

      public StoreMode([NotNull] Lifetime lifetime, [NotNull] ISettingsStore store, [NotNull] AllModesCommon allModesCommon)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (store == null) throw new ArgumentNullException("store");
        if (allModesCommon == null) throw new ArgumentNullException("allModesCommon");

        myAllModesCommon = allModesCommon;

        AvailableStores = new UserFriendlySettingsLayers(lifetime, store);
        // Starts on the default layer that AvailableStores reports.
        SelectedStore = new Property<UserFriendlySettingsLayer>(lifetime, "SelectedStore", AvailableStores.DefaultLayer, true);
        IsReadingDefaultsFromSource = new Property<bool>(lifetime, "IsReadingDefaultsFromSource", false);
      }

      public void Read([NotNull] ISettingsStorageMountPoint mountReadInto, [NotNull] ILogger logger)
      {
        if (mountReadInto == null) throw new ArgumentNullException("mountReadInto");
        if (logger == null) throw new ArgumentNullException("logger");

        // Yields null when no layer is selected or when the selected layer has no context; both
        // cases stop the read.
        var selectedStoreContext = SelectedStore.Value.IfNotNull(ctx => ctx.SettingsStoreContext);
        if (selectedStoreContext == null)
        {
          logger.LogOrThrowException(new InvalidOperationException("There isn't any settings store context selected."),
                                     new OuterWorldExorigin());
          return;
        }

        // A mount counts as non-writable when its IsWritable flag bit is clear, and the live order
        // of the mount points is kept.
        var additionalMounts = IsReadingDefaultsFromSource.Value ? EmptyArray<ISettingsStorageMountPoint>.Instance 
          : selectedStoreContext.SettingsStore.MountPoints.EnumMountPointsLiveOrdered.Where(mount => (mount.Flags & MountPointFlags.IsWritable) == 0);

        // We copy from the mount point parameter to absolutely all mount points, ignoring the selection, since the exporter doesn't have an eye for particular mounts.
        var bindTo = selectedStoreContext.SettingsStore.BindToMountPoints(new [] { mountReadInto } .Concat(additionalMounts));
        
        // Copies from the selected context into the view bound over mountReadInto plus any extra
        // mounts, narrowed by the shared prefilter key and indices.
        SettingsStoreEx.CopyTo(selectedStoreContext, bindTo, logger, myAllModesCommon.PrefilterKey, myAllModesCommon.PrefilterKeyIndices);
      }

      public void Write([NotNull] ISettingsStorageMountPoint mountWriteFrom, [NotNull] ILogger logger)
      {
        if (mountWriteFrom == null) throw new ArgumentNullException("mountWriteFrom");
        if (logger == null) throw new ArgumentNullException("logger");

        var selStore = SelectedStore.Value.IfNotNull(ctx => ctx.SettingsStoreContext);
        if (selStore == null)
        {
          logger.LogOrThrowException(new InvalidOperationException("There isn't any settings store context selected."), new OuterWorldExorigin());
          return;
        }

        // !! We are clearing the contents of all (!) mounting points belonging to the selected settings store context.
        if (myAllModesCommon.HowToWriteToSource.Value == AllModesCommon.HowToWrite.Replace)
        {
          // Replace first clears the selected context; a failure there is reported as an algorithm
          // error, and if that report does not throw, the copy below still runs on top of whatever
          // was left.
          try
          {
            // The deletions walk over this snapshot rather than the live context they modify.
            var snapshot = selStore.GetSnapshot(null, null);
            SettingsStoreChangeArgsEx_Visit.Visit(snapshot,
              (instance, key, keyindices) => selStore.DeleteIndexedKey(key, keyindices),
              (instance, entry, keyindices) => selStore.ResetValue(entry, keyindices),
              (instance, entry, entryindex, keyindices) => selStore.RemoveIndexedValue(entry, entryindex, keyindices),
              logger);
          }
          catch (Exception ex)
          {
            logger.LogOrThrowException(ex, new AlgorithmExorigin());
          }
        }

        // We write on all mounts, ignoring the user settings selection. The idea is that we are overwriting the context, and exporting is just one sequence of
        // actions that can even do deletion first, so we're in control of the context alone.
        var bindTo = selStore.SettingsStore.BindToMountPoints(new[] { mountWriteFrom });
        // Direction is reversed from Read: the view over mountWriteFrom is copied into the
        // selected context, with no prefilter, so every key is copied.
        SettingsStoreEx.CopyTo(bindTo, selStore, logger, null, null);
      }
    }

    /// <summary>
    /// Works on raw mount points of the store instead of layers; reading can merge several mounts,
    /// writing targets exactly one.
    /// </summary>
    public class MountingPointMode
    {
      [NotNull] private readonly ISettingsStore myStore;
      [NotNull] private readonly AllModesCommon myAllModesCommon;


      /// Note: The Available mounting points don't get updated and removed when the selected settings layer changes.
      /// This is not implemented, meaning that when importing from a different layer into a different one than the first, 
      /// then the runtime won't be able to find the loaded values.
      /// This feature is only useful for debugging.
      public readonly IListEvents<ISettingsStorageMountPoint> AvailableMountPoints;
      /// <summary>
      /// Backed by a JetHashSet, so a mount point can be selected at most once.
      /// </summary>
      public readonly ICollectionEvents<ISettingsStorageMountPoint> SelectedMountPoints;

      public MountingPointMode([NotNull] Lifetime lifetime, [NotNull] ISettingsStore store, [NotNull] AllModesCommon allModesCommon)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (store == null) throw new ArgumentNullException("store");
        if (allModesCommon == null) throw new ArgumentNullException("allModesCommon");

        myStore = store;
        myAllModesCommon = allModesCommon;

        AvailableMountPoints = new ListEvents<ISettingsStorageMountPoint>(lifetime, "AvailableMountPoints");
        SelectedMountPoints = new CollectionEvents<ISettingsStorageMountPoint>(lifetime, "SelectedMountPoints", new JetHashSet<ISettingsStorageMountPoint>(), true) { SuppressItemErrors = true };
    
        // Mount points are a dynamic resource, therefore we should register to their events.
        // Note: we don't remove the mounting point from the list when unloaded. This will allow sort-of more comprehencible import.
        store.MountPoints.MountPoints.View(lifetime, (lifeMount, mount) => AvailableMountPoints.Add(lifeMount, mount));
      }

      /// <summary>
      /// Builds a transient storage over the selected mounts, then copies it into mountReadInto
      /// under the shared prefilter.
      /// </summary>
      public void Read([NotNull] ISettingsStorageMountPoint mountReadInto, [NotNull] ILogger logger)
      {
        if (mountReadInto == null) throw new ArgumentNullException("mountReadInto");
        if (logger == null) throw new ArgumentNullException("logger");

        if (SelectedMountPoints.IsEmpty())
        {
          logger.LogOrThrowException(new InvalidOperationException("There are no mounting points selected for import."), new OuterWorldExorigin());
          return;
        }

        // The selected mounts are handed over in ascending Priority order.
        var selMountsMemory = new SettingsStorageOnMountPoints("CopyFrom",
          new ContextBoundSettingsStoreTransient.ContextBoundMountsInfoTransient(SelectedMountPoints.OrderBy(mount => mount.Priority), null), logger);

        // Turns the settings-level prefilter key and indices into a storage key; with no
        // PrefilterKey the copy gets null.
        var keyPrefilter = myAllModesCommon.PrefilterKey != null ? 
          StoreToStorageTranslation.SettingsKey_To_StorageKey(myAllModesCommon.PrefilterKey, myAllModesCommon.PrefilterKeyIndices, logger) : null;

        selMountsMemory.CopyToObsolete(mountReadInto, myStore.MountingPointsTransaction, myStore.MountingPointsTransaction, logger, keyPrefilter);
      }

      public void Write([NotNull] ISettingsStorageMountPoint mountWriteFrom, [NotNull] ILogger logger)
      {
        if (mountWriteFrom == null) throw new ArgumentNullException("mountWriteFrom");
        if (logger == null) throw new ArgumentNullException("logger");

        if (SelectedMountPoints.IsEmpty())
        {
          logger.LogOrThrowException(new InvalidOperationException("There are no mounting points selected for export."), new OuterWorldExorigin());
          return;
        }

        // For example, two selected mounts give the error below and nothing is written.
        if (!SelectedMountPoints.IsSingle())
        {
          var ex = new InvalidOperationException("Exporting physical values only applies to a single mounting point. Multiselection is not supported.");
          logger.LogOrThrowException(ex, new OuterWorldExorigin());
          return;
        }

        var destMount = SelectedMountPoints.Single();

        // Erase if replace mode
        if (myAllModesCommon.HowToWriteToSource.Value == AllModesCommon.HowToWrite.Replace)
        {
          // Replace erases the destination first; Append copies on top of what it already holds.
          destMount.MountErase(myStore.MountingPointsTransaction, logger);
        }

        // The store's mounting-point transaction is passed as both the source and the destination
        // transaction.
        mountWriteFrom.MountCopyTo(destMount, myStore.MountingPointsTransaction, myStore.MountingPointsTransaction, logger, null);
      }
    }

    /// <summary>
    /// Loads settings from an absolute URI downloaded with WebClient, and saves them as XML to a
    /// local file system path, merging with the existing file in Append mode.
    /// </summary>
    public class FileStorageMode
    {
      [NotNull]
      private readonly WebProxySettingsReader myWebProxySettingsReader;

      [NotNull]
      public readonly IProperty<string> FileStorageFilename;

      [NotNull]
      public readonly IProperty<SettingsStorageMountPoint.MountPath> FileStorageMountPath;

      /// <summary>
      /// May be null; it is the destination transaction when reading and the source transaction
      /// when writing.
      /// </summary>
      [CanBeNull]
      private readonly ISettingsStorageTransactionContext myTransaction;

      [NotNull]
      private readonly AllModesCommon myAllModesCommon;

      public FileStorageMode([NotNull] Lifetime lifetime, [NotNull] WebProxySettingsReader webProxySettingsReader, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] AllModesCommon allModesCommon)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (webProxySettingsReader == null) throw new ArgumentNullException("webProxySettingsReader");
        if (allModesCommon == null) throw new ArgumentNullException("allModesCommon");

        myWebProxySettingsReader = webProxySettingsReader;
        myTransaction = transaction;
        myAllModesCommon = allModesCommon;

        FileStorageMountPath = new Property<SettingsStorageMountPoint.MountPath>(lifetime, "FileStorageMountPath", SettingsStorageMountPoint.MountPath.Default);
        // Starts empty, so both Read and Write refuse to run until a filename is set.
        FileStorageFilename = new Property<string>(lifetime, "FileStorageFilename", "");
      }

      public void Read([NotNull] ISettingsStorageMountPoint mountReadInto, [NotNull] ILogger logger)
      {
        if (mountReadInto == null) throw new ArgumentNullException("mountReadInto");
        if (logger == null) throw new ArgumentNullException("logger");

        if (FileStorageFilename.Value.IsEmpty())
        {
          logger.LogOrThrowException(new InvalidOperationException("The path or URI to the storage file must be specified when loading from a file storage."), new OuterWorldExorigin());
          return;
        }

        var mountpath = FileStorageMountPath.Value;

        // The temporary storage and serializer are tied to lifeLoad, which ends when this lambda
        // returns.
        Lifetimes.Using(lifeLoad =>
        {
          // The download goes through the application-wide proxy settings.
          var webclient = logger.CatchAsAlgorithmError(() => new WebClient { Proxy = myWebProxySettingsReader.GetProxySettings(ContextRange.ApplicationWide) });
          // UriKind.Absolute rejects relative text such as a bare file name; the null check below
          // ends the load when no URI results.
          var uri = logger.CatchAsOuterDataError(() => new Uri(FileStorageFilename.Value, UriKind.Absolute));
          if (uri == null) return;

          logger.LogMessage(string.Format("Downloading from URI: {0}.", uri.QuoteIfNeeded()), default(LoggingLevel));

          // The whole response is held in memory before deserializing.
          var stream = logger.CatchAsOuterDataError(() =>
            new MemoryStream(webclient.DownloadData(uri)));

          var storageRead = SettingsStorageFactory.CreateStorage(lifeLoad, "Temporary Storage for Loading from an URI", logger);
          // The temporary mount uses default flags, so it lacks IsWritable, and priority 0 at the
          // user-chosen mount path.
          var mountRead = new SettingsStorageMountPoint(storageRead, mountpath, default(MountPointFlags), 0, IsAvailable.Always, null);
          ISettingsStorageStreamSerialization serializationLoad = new SettingsStorageXmlStreamSerialization(lifeLoad, storageRead);
          // The load callback hands the downloaded stream straight to the XML deserializer.
          serializationLoad.Load(default(SettingsStorageLoadFlag), (F) => F(stream), logger);

          var keyPrefilter = myAllModesCommon.PrefilterKey != null ?
            StoreToStorageTranslation.SettingsKey_To_StorageKey(myAllModesCommon.PrefilterKey, myAllModesCommon.PrefilterKeyIndices, logger) : null;

          // No source transaction is passed for the temporary mount; the destination uses the
          // store transaction held by this mode.
          mountRead.MountCopyTo(mountReadInto, null, myTransaction, logger, keyPrefilter);
        });
      }

      /// <summary>
      /// Copies the caller's mount into a temporary writable storage, then serializes that storage
      /// to the target file.
      /// </summary>
      public void Write([NotNull] ISettingsStorageMountPoint mountWriteFrom, [NotNull] ILogger logger)
      {
        if (mountWriteFrom == null) throw new ArgumentNullException("mountWriteFrom");
        if (logger == null) throw new ArgumentNullException("logger");

        if (FileStorageFilename.Value.IsEmpty())
        {
          logger.LogOrThrowException(new InvalidOperationException("The path to the storage file must be specified when writing to a file storage."), new OuterWorldExorigin());
          return;
        }

        // Text that does not parse as a file system path, such as a web address, gives an empty
        // path and the write stops.
        var pathFileStorage = FileSystemPath.TryParse(FileStorageFilename.Value);
        if (pathFileStorage.IsEmpty)
        {
          var ex = new InvalidOperationException("The path to the storage file must be a valid file system path. Non-file URIs are not allowed at this point.");
          logger.LogOrThrowException(ex, new OuterWorldExorigin());
          return;
        }

        var mountpath = FileStorageMountPath.Value;

        Lifetimes.Using(lifeLoad =>
        {
          var storageWrite = SettingsStorageFactory.CreateStorage(lifeLoad, "Temporary Storage for Saving to a Path", logger);
          // Unlike the read path, this temporary mount is flagged IsWritable so the copy below can
          // fill it.
          var mountWrite = new SettingsStorageMountPoint(storageWrite, mountpath, MountPointFlags.IsWritable, 0, IsAvailable.Always, null);

          // Copies everything from the caller's mount, with no prefilter.
          mountWriteFrom.MountCopyTo(mountWrite, myTransaction, null, logger, null);

          Action<Action<Stream>> MakeReadPreviousFileCallback;
          // Only Append with an existing file supplies previous content for the serializer to
          // merge; Replace, or a missing file, supplies none.
          if (myAllModesCommon.HowToWriteToSource.Value == AllModesCommon.HowToWrite.Append && pathFileStorage.ExistsFile)
          {
            // Read file into memory, due to limitations of ISettingsStorageDataSource mock-up causing readers to deadlock when reading from the same file as writers are writing.
            var streamChunkBuffer = new ChunkedMemoryStream();
            // The file is copied into the buffer in 65536-byte chunks; a read failure is reported
            // as an outer data error.
            logger.CatchAsOuterDataError(() => pathFileStorage.ReadStream(streamRead => streamRead.CopyStream(streamChunkBuffer, 65536)));

            MakeReadPreviousFileCallback = F =>
            {
              streamChunkBuffer.Position = 0; // Return a stream of the file contents starting at the beginning (causes bug if missing!).
              F(streamChunkBuffer);
            };
          }
          else
          {
            // Passing null tells the serializer there is no previous content.
            MakeReadPreviousFileCallback = F => F(null);
          }

          ISettingsStorageStreamSerialization serializationSave = new SettingsStorageXmlStreamSerialization(lifeLoad, storageWrite);
          // Save gets the previous-content callback and a writer that opens the file exclusively;
          // errors from both the save and the file write are caught as outer data errors.
          logger.CatchAsOuterDataError(() => serializationSave.Save(MakeReadPreviousFileCallback, action => logger.CatchAsOuterDataError(() => pathFileStorage.WriteStreamExclusive(action)), logger, logger));
        });
      }
    }

    /// <summary>
    /// Options shared by all three modes through one instance.
    /// </summary>
    public class AllModesCommon
    {
      public enum HowToWrite { Append, Replace }

      /// <summary>
      /// Defaults to Append; Replace makes the store and mount-point writes clear their target
      /// first and the file write ignore the existing file.
      /// </summary>
      public readonly IProperty<HowToWrite> HowToWriteToSource;

      /// <summary>
      /// A plain field with no change notification; it is read only when a Read runs, and writes
      /// ignore it.
      /// </summary>
      [CanBeNull]
      public SettingsKey PrefilterKey;

      /// <summary>
      /// Indices that go with PrefilterKey; the mount-point and file reads use them only when
      /// PrefilterKey is set, while the store read always passes them.
      /// </summary>
      public IDictionary<SettingsKey, object> PrefilterKeyIndices;
      
      public AllModesCommon([NotNull] Lifetime lifetime)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");

        HowToWriteToSource = new Property<HowToWrite>(lifetime, "HowToWriteToSource", HowToWrite.Append);
      }
    }

    /// <summary>
    /// One value for each mode field of the outer class.
    /// </summary>
    public enum SourceKind { Store, MountingPoint, FileStorage }

  }
}
