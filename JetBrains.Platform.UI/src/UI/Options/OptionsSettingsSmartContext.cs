/*
 * Wraps two context-bound live settings stores and presents the options transaction store as
 * itself. Every read, write, index operation, live property, change signal and metadata query,
 * including the explicit interface members, is delegated to StoreOptionsTransactionContext. The
 * unchanged-snapshot store is held and exposed as a public field. Export to and import from
 * storage are refused with NotSupportedException. Both stores must be non-null at construction;
 * nothing else is validated or cached.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Util;
namespace JetBrains.UI.Options
{
  public class OptionsSettingsSmartContext : IContextBoundSettingsStoreLive
  {
    /// <summary>
    /// Target of every delegated member; writes through this wrapper land here.
    /// </summary>
    [NotNull]
    public readonly IContextBoundSettingsStoreLive StoreOptionsTransactionContext;

    /// <summary>
    /// Exposed as-is so callers can reach the second store directly; the delegating members below
    /// do not route to it.
    /// </summary>
    [NotNull]
    public readonly IContextBoundSettingsStoreLive StoreUnchangedSnapshotContext;

    /// <summary>
    /// Both arguments are checked eagerly, so a missing store fails here rather than on the first
    /// delegated call.
    /// </summary>
    public OptionsSettingsSmartContext([NotNull]IContextBoundSettingsStoreLive storeOptionsTransaction, [NotNull]IContextBoundSettingsStoreLive storeUnchangedSnapshot)
    {
      if(ReferenceEquals(storeOptionsTransaction, null))
        throw new ArgumentNullException("storeOptionsTransaction");
      if(ReferenceEquals(storeUnchangedSnapshot, null))
        throw new ArgumentNullException("storeUnchangedSnapshot");

      StoreOptionsTransactionContext = storeOptionsTransaction;
      StoreUnchangedSnapshotContext = storeUnchangedSnapshot;
    }

    #region reroute to tranasction
    public object GetValue(SettingsScalarEntry entry, IDictionary<SettingsKey, object> keyIndices)
    {
      return StoreOptionsTransactionContext.GetValue(entry, keyIndices);
    }

    /// <summary>
    /// Writes route to the same transaction store that GetValue reads from.
    /// </summary>
    public void SetValue(SettingsScalarEntry entry, object value, IDictionary<SettingsKey, object> keyIndices)
    {
      StoreOptionsTransactionContext.SetValue(entry, value, keyIndices);
    }

    public void ResetValue(SettingsScalarEntry entry, IDictionary<SettingsKey, object> keyIndices)
    {
      StoreOptionsTransactionContext.ResetValue(entry, keyIndices);
    }

    public object GetIndexedValue(SettingsIndexedEntry entry, object entryIndex, IDictionary<SettingsKey, object> keyIndices)
    {
      return StoreOptionsTransactionContext.GetIndexedValue(entry, entryIndex, keyIndices);
    }

    public void SetIndexedValue(SettingsIndexedEntry entry, object entryIndex, IDictionary<SettingsKey, object> keyIndices, object value)
    {
      StoreOptionsTransactionContext.SetIndexedValue(entry, entryIndex, keyIndices, value);
    }

    public void RemoveIndexedValue(SettingsIndexedEntry entry, object entryIndex, IDictionary<SettingsKey, object> keyIndices)
    {
      StoreOptionsTransactionContext.RemoveIndexedValue(entry, entryIndex, keyIndices);
    }

    public void CreateIndexedKey(SettingsIndexedKey key, IDictionary<SettingsKey, object> keyIndices)
    {
      StoreOptionsTransactionContext.CreateIndexedKey(key, keyIndices);
    }

    public void DeleteIndexedKey(SettingsIndexedKey key, IDictionary<SettingsKey, object> keyIndices)
    {
      StoreOptionsTransactionContext.DeleteIndexedKey(key, keyIndices);
    }

    public bool IsIndexedKeyDefined(SettingsKey key, IDictionary<SettingsKey, object> keyIndices)
    {
      return StoreOptionsTransactionContext.IsIndexedKeyDefined(key, keyIndices);
    }

    public IEnumerable<ISettingsStorageMountPoint> InvolvedMountPoints
    {
      get { return StoreOptionsTransactionContext.InvolvedMountPoints; }
    }

    /// <summary>
    /// The setter writes through, changing the flag on the transaction store itself and so for any
    /// other holder of that store.
    /// </summary>
    public bool IsIgnoringReadonlyFlag
    {
      get { return StoreOptionsTransactionContext.IsIgnoringReadonlyFlag; }
      set { StoreOptionsTransactionContext.IsIgnoringReadonlyFlag = value; }
    }

    public ISettingsSchema Schema
    {
      get { return StoreOptionsTransactionContext.Schema; }
    }

    /// <exception cref="NotSupportedException"></exception>
    public void ExportToStorage(ISettingsStorageMountPoint storage, OnError onerror)
    {
      // Throws regardless of arguments; nothing is written to the storage.
      throw new NotSupportedException();
    }

    /// <exception cref="NotSupportedException"></exception>
    public void ImportFromStorage(ISettingsStorageMountPoint storage, OnError onerror)
    {
      // Throws regardless of arguments; nothing is read from the storage.
      throw new NotSupportedException();
    }

    public ISettingsStore SettingsStore
    {
      get { return StoreOptionsTransactionContext.SettingsStore; }
    }

    /// <summary>
    /// Copies from the transaction store, not the snapshot store.
    /// </summary>
    public void CopyTo(IContextBoundSettingsStore target, ILogger logger)
    {
      StoreOptionsTransactionContext.CopyTo(target, logger);
    }

    /// <summary>
    /// The returned property is the transaction store's own, bound to the given lifetime.
    /// </summary>
    public IProperty<TValue> GetValueProperty<TValue>(Lifetime lifetime, SettingsScalarEntry entry, IDictionary<SettingsKey, object> keyIndices)
    {
      return StoreOptionsTransactionContext.GetValueProperty<TValue>(lifetime, entry, keyIndices);
    }

    /// <summary>
    /// Subscribers see changes made to the transaction store, including ones made through other
    /// references to it.
    /// </summary>
    public ISignal<SettingsStoreChangeArgs> Changed
    {
      get { return StoreOptionsTransactionContext.Changed; }
    }

    #endregion

    #region explicit members, also rerouted to transaction

    /// <summary>
    /// These explicit implementations are reachable only through an IContextBoundSettingsStore
    /// reference and route the same way as the public members.
    /// </summary>
    SettingsStoreChangeArgs IContextBoundSettingsStore.GetSnapshot(SettingsKey keyRoot, IDictionary<SettingsKey, object> keyIndices)
    {
      return StoreOptionsTransactionContext.GetSnapshot(keyRoot, keyIndices);
    }

    IDictionary<object, object> IContextBoundSettingsStore.EnumIndexedValues(SettingsIndexedEntry entry, IDictionary<SettingsKey, object> keyIndices)
    {
      return StoreOptionsTransactionContext.EnumIndexedValues(entry, keyIndices);
    }

    IEnumerable<object> IContextBoundSettingsStore.EnumIndexedKey(SettingsIndexedKey key, IDictionary<SettingsKey, object> parentKeyIndices)
    {
      return StoreOptionsTransactionContext.EnumIndexedKey(key, parentKeyIndices);
    }

    object[] IContextBoundSettingsStore.GetValues(IList<SettingsScalarEntry> entries, IDictionary<SettingsKey, object> keyIndices)
    {
      return StoreOptionsTransactionContext.GetValues(entries, keyIndices);
    }
    #endregion

    /// <summary>
    /// Live mount point list of the transaction store, reachable only through the interface.
    /// </summary>
    IListEvents<ISettingsStorageMountPoint> IContextBoundSettingsStoreLive.InvolvedMountPointsLive
    {
      get { return StoreOptionsTransactionContext.InvolvedMountPointsLive; }
    }
  }
}
