/*
 * Loads settings from the source chosen in a SettingsSourceModel into a fresh writable in-memory
 * mount and publishes the result for preview. BeginLoadSource clears LoadedFromSource and Error,
 * opens a new session lifetime and queues the load one second later on that lifetime, so a
 * repeated call supersedes a pending or earlier one. The queued work reads into the mount, wraps
 * it in LoadedFromSourceData and assigns it to LoadedFromSource. Any recorded or thrown problems
 * end up as a single Exception in Error.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using static JetBrains.ReSharper.VSI.Misc.SettingsSchemaView;
using static JetBrains.ReSharper.VSI.Misc.StorageView;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.UI.src.Settings.ImportExport.Model
{
  /// <summary>
  /// Holds a settings store which is filtered
  /// </summary>
  public class SourceDataFilterModel
  {
    [NotNull] private readonly IThreading myThreading;

    [NotNull] private readonly SettingsSourceModel mySource;

    /// <summary>
    /// Hands out one lifetime per load; each Next ends the previous one, which cancels a
    /// still-queued load and ends everything the previous preview was bound to.
    /// </summary>
    [NotNull] private readonly SequentialLifetimes mySequenceCalculatedPreviews;

    /// <summary>
    /// Null while a load is pending or after it failed; it is assigned from the queued work, not on
    /// the caller's thread.
    /// </summary>
    public readonly IProperty<LoadedFromSourceData> LoadedFromSource;

    /// <summary>
    /// Stays null unless the last load recorded at least one exception.
    /// </summary>
    public readonly IProperty<Exception> Error;

    public SourceDataFilterModel(
      [NotNull] Lifetime lifetime,
      [NotNull] SettingsSourceModel sourceReadFrom,
      [NotNull] IThreading threading)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (sourceReadFrom == null) throw new ArgumentNullException("sourceReadFrom");
      if (threading == null) throw new ArgumentNullException("threading");

      mySource = sourceReadFrom;
      myThreading = threading;
      mySequenceCalculatedPreviews = new SequentialLifetimes(lifetime);
      LoadedFromSource = new Property<LoadedFromSourceData>(lifetime, "LoadedFromSource");
      Error = new Property<Exception>(lifetime, "Error");
    }

    public void BeginLoadSource()
    {
      // Both are reset first so listeners see a busy state until the queued load finishes.
      LoadedFromSource.Value = null;
      Error.Value = null;

      mySequenceCalculatedPreviews.Next(
        lifetime =>
          myThreading.QueueAt(lifetime, "RecalculateSourceData", TimeSpan.FromSeconds(1),
            () =>
            {
              // Records the exceptions reported while reading so they can be gathered into Error
              // afterwards.
              var logger =
                new RecordingLogger(RecordingLogger.LogOrThrowExceptions.Log,
                  RecordingLogger.RecordOrPassMessages.Pass,
                  Logger.Interface,
                  null,
                  new[] { typeof(OuterWorldExorigin) });

              try
              {
                // The storage lives on the session lifetime, so it is dropped when the next load
                // starts.
                var storage = SettingsStorageFactory.CreateStorage(lifetime, "ImportedFromSource",
                  logger);

                var mount = new SettingsStorageMountPoint(storage,
                  pathInStorage: SettingsStorageMountPoint.MountPath.Default,
                  flags: MountPointFlags.IsWritable,
                  priority: default(double),
                  isAvailable: IsAvailable.Always,
                  name: null);

                // Fills the mount from whichever source is selected at this moment; problems may
                // be reported through the logger without a throw.
                mySource.ReadFromSelectedSource(mount, logger);

                LoadedFromSource.Value = new LoadedFromSourceData(lifetime, mount, myThreading,
                  mySource.SettingsStore);
              }
              catch (Exception ex)
              {
                LoadedFromSource.Value = null;
                // Routes the thrown exception into the same logger, so it reaches Error below like
                // any recorded one.
                logger.LogAlgorithmError(ex);
              }

              // Null when nothing was recorded; otherwise the first exception's message becomes
              // the Error message, with the compound as inner exception.
              var exceptions = logger.CopyExceptionsAndClearCompound();
              if (exceptions != null)
              {
                Error.Value = new Exception(exceptions.Exceptions.First().Message, exceptions);
              }
            }));
    }

    /// <summary>
    /// Bundles a loaded mount with the views built over it: a hierarchical storage view of the raw
    /// entries, a store bound to just this mount, and a schema tree that reads through that bound
    /// store.
    /// </summary>
    public class LoadedFromSourceData
    {
      [NotNull] private readonly StorageViewEntryFactory myStorageViewEntryFactory;

      [NotNull] private readonly SchemaTreeNodeFactory mySchemaTreeNodeFactory;

      [NotNull] private readonly ISettingsStorageMountPoint myMount;

      [NotNull] private readonly IContextBoundSettingsStore mySettingsStoreContext;


      public LoadedFromSourceData(
        Lifetime lifetime,
        ISettingsStorageMountPoint mount,
        IThreading threading,
        ISettingsStore store)
      {
        myMount = mount;
        // Wraps the single mount in its own storage so the storage view shows only the imported
        // data.
        var storageOnMountPoints = new SettingsStorageOnMountPoints("PreviewOfImportedData",
          new ContextBoundSettingsStoreTransient.ContextBoundMountsInfoTransient(new[] {mount}),
          Logger.Interface);

        var storage = new StorageViewEntryFactory(lifetime, storageOnMountPoints, threading);
        storage.IsHierarchical.Value = true;
        myStorageViewEntryFactory = storage;
        // Restricts the context-bound store to this one mount; the schema tree below reads its
        // values through it.
        mySettingsStoreContext = store.BindToMountPoints(
          new[] {mount},
          default(ISettingsStorageMountPoint), 
          default(BindToContextFlags));
        mySchemaTreeNodeFactory = new SchemaTreeNodeFactory(lifetime, store.Schema)
                                    {
                                      SettingsStore = mySettingsStoreContext
                                    };
      }

      [NotNull]
      public StorageViewEntryFactory StorageViewEntryFactory
      {
        get { return myStorageViewEntryFactory; }
      }

      [NotNull]
      public ISettingsStorageMountPoint Mount
      {
        get { return myMount; }
      }

      [NotNull]
      public IContextBoundSettingsStore SettingsStoreContext
      {
        get { return mySettingsStoreContext; }
      }

      [NotNull]
      public SchemaTreeNodeFactory SchemaTreeNodeFactory
      {
        get { return mySchemaTreeNodeFactory; }
      }
    }
  }
}
