using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Store;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Util;

namespace JetBrains.Application.src.Settings
{
  /// <summary>
  /// Base class for all implementations which implement IContextBoundSettingsStore. Provides partial implementation.
  /// </summary>
  [Obsolete("Use ISettingsStore::BindToContextTransient or ISettingsStore::BindToContextLive.")]
  public class ContextBoundSettingsStore : IContextBoundSettingsStore
  {
    // Implementation notes.
    //     This implementation aggregates whole functionality for accessing settings values.
    //   Architecturally values the way from client code inside settings system to storage in 
    //   the memory. The value transforms through the several levels, each on represents 
    //   some layer of settings system conception.
    // (Client code) => (Simple values of different types) => (Indexed values of key) => (Serialized strings) => "storage level"
    //   The idea of this implementation is to hide indexed values inner representation and operation with them behind 
    // IContextBoundSettingsStore interface. Before this refactoring they were accessible through ContextEntryAccess dict. 
    //   IContextBoundSettingsStore has a methods for indexed api availability through EnumEntryIndices(...), SetIndexedValue(...) and different
    // named like. The idea is the same as for operation with simple entries. Firstly user provides entry object and context
    // object. in case of indexed entries - with key indices either. Context mentioned above includes all the values of parent entries which
    // are indexed. This is inner representation (simple values, others are serialized strings) of key indices dictionary.
    //   We must explicitly mark all the access to storage layer of settings with operator "LL:Storage prefix denormalization" if 
    // it depends in any way on key or entry indices.
    // 
    //     Storage prefix denormalization is perforemed according to the following manner
    // storage path of value using this manner looks like this:
    //   we should denormalize prefix for all indexed values
    // (storage root) + [entries <= root] + {"?value"} + {"Any entry where indexed" | where store.EnumEntryIndices(indexedKey).Has(entry.name = @name)}
    // 
    //   for indexed value list
    // (storage root) + [entries <= root] + {"M/TypeIndexed"} + {"Any value where entry = entry indexed" | where foreach value => store.GetIndexedEntryValue(entry, name)}
    // 
    //   for vector value list
    // (storage root) + [entries <= root] + {"M/TypeVector"} + {"Any value where entry = entry vector indexed" | where foreach value => store.GetVectorEntryValue(entry, name, index)}
    // 
    // meaning of this denormalization is simple - replacing definition of an entry with constant value named prefix we got the name of
    // corresponding value table and can use keys relative to it as needed.
    // 
    // Original implementation not taking into account signatures of indexed keys within entries is wrong. The error sounds this way - 
    // if we have an entry "Root/Package/Item" and an entry "Root<Index name>/Package/Item" these entries would have the same values
    // because in fact their values are denormalized to the same values table.
    //   After the canonical approach introduction we will have
    //  entry, 
    // normalized:   Root/Package/"?value"
    // denormalized: Root/Package/A/"?value"
    //  entry, 
    // normalized:   Root/Package/"?value"
    // denormalized: Root/Package/B/"?value"
    // 
    // corresponding calls:
    // And addition calls:
    //   XXXEnumValues(Root/Package/Item, null) == XXXEnumValues(Root/Package/Item, (Root<Index name> => )null)
    //   XXXGetValue(Root/Package/Item, null)   == XXXGetValue(Root/Package/Item, (Root<Index name> => null))
    //   XXXSetValue(Root/Package/Item, value)  == XXXSetValue(Root/Package/Item, (Root<Index name> => null))
    // and
    //   XXXEnumValues(Root/Package/Item, (Root<Index name> => "A")) 
    //   XXXEnumValues(Root/Package/Item, (Root<Index name> => "B"))
    //   XXXGetValue(Root/Package/Item, (Root<Index name> => "A")) 
    //   XXXGetValue(Root/Package/Item, (Root<Index name> => "B"))
    //   XXXSetValue(Root/Package/Item, (Root<Index name> => "A"))
    //   XXXSetValue(Root/Package/Item, (Root<Index name> => "B"))
    //   XXXEnumKeyIndices(Root<Index name>, parentKeyIndices != null ? dict(parentKeyIndices) : dict())

    private readonly Lifetime myLifetime;
    private readonly SettingsStorageOnMountPoints myStorageLayered;
    private readonly ISettingsStore myStore;
    private bool myIsIgnoringReadonlyFlag;
    private readonly ISettingsStorageTransactionContext myTransaction;

    public ContextBoundSettingsStore([NotNull] Lifetime lifetimeLimit,
                                     [NotNull] SettingsStorageOnMountPoints storageLayered,
                                     [NotNull] ISettingsStore store, [CanBeNull] ISettingsStorageTransactionContext transaction = null)
    {
      // All three required dependencies are checked here; the transaction may be null and is
      // passed through to storage as given.
      if (lifetimeLimit == null)
        throw new ArgumentNullException("lifetimeLimit");
      if (storageLayered == null)
        throw new ArgumentNullException("storageLayered");
      if (store == null)
        throw new ArgumentNullException("store");

      myLifetime = lifetimeLimit;
      myStorageLayered = storageLayered;
      myStore = store;
      myTransaction = transaction;
    }

    [Pure]
    public object GetValue([NotNull] SettingsScalarEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
    {
      if (entry == null) throw new ArgumentNullException("entry");

      // Every public member that reads or writes values first asserts the lifetime is still alive;
      // CreateIndexedKey and DeleteIndexedKey do not.
      myLifetime.AssertIsAlive();

      var storageKey = StoreToStorageTranslation.SettingsEntryValueAttribute_To_StorageKey(entry, keyIndices, Logger.Interface);
      object storageValue = myStorageLayered.GetObsolete(storageKey, myTransaction);
      if (storageValue != null)
      {
        return SettingsEntryToSettingsStorageSerialization.DeserializeStorageValueToEntryValue(entry, storageValue, Logger.Interface);
      }
      else
      {
        // A missing stored value means the entry's default is returned, never null for a value
        // type.
        return entry.GetDefaultValueInEntryMemberType();
      }
    }

    public void SetValue([NotNull] SettingsScalarEntry entry, [NotNull] object value, [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      if (value == null) throw new ArgumentNullException("value");

      myLifetime.AssertIsAlive();

      var storageKey = StoreToStorageTranslation.SettingsEntryValueAttribute_To_StorageKey(entry, keyIndices, Logger.Interface);
      var storageValue = SettingsEntryToSettingsStorageSerialization.SerializeEntryValueToStorageValue(entry, value, Logger.Interface);
      myStorageLayered.SetObsolete(storageKey, storageValue, myIsIgnoringReadonlyFlag, myTransaction);
    }

    public void ResetValue([NotNull] SettingsScalarEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
    {
      if (entry == null) throw new ArgumentNullException("entry");

      myLifetime.AssertIsAlive();

      var storageKey = StoreToStorageTranslation.SettingsEntryValueAttribute_To_StorageKey(entry, keyIndices, Logger.Interface);
      // Writing null clears the value at this level, so reads fall back to lower layers or the
      // entry default.
      myStorageLayered.SetObsolete(storageKey, null, myIsIgnoringReadonlyFlag, myTransaction);
    }

    [MustUseReturnValue, Pure, CanBeNull]
    public object GetIndexedValue([NotNull] SettingsIndexedEntry entry, [NotNull] object entryIndex, [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      if (entryIndex == null) throw new ArgumentNullException("entryIndex");

      myLifetime.AssertIsAlive();

      // Need to return null values otherwise it can return default values for normalized entries, which in this
      // case mean that every possible indexed value does exist, that is wrong
      if (keyIndices != null && keyIndices.Any() && !IsIndexedKeyDefined(entry.Parent, keyIndices))
        return null;

      return IndexedEntryAccess.GetIndexedEntryValue(entry, myStorageLayered, new IndexedEntryAccess.StorageKeyPrefixForIndexedValueAttrs(entry, entryIndex, keyIndices), myTransaction, Logger.Interface);
    }

    public void SetIndexedValue(
      [NotNull] SettingsIndexedEntry entry,
      [NotNull] object entryIndex,
      [CanBeNull] IDictionary<SettingsKey, object> keyIndices,
      [NotNull] object value)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      if (entryIndex == null) throw new ArgumentNullException("entryIndex");
      if (value == null) throw new ArgumentNullException("value");

      myLifetime.AssertIsAlive();

      // Passes false for the removed marker, so setting a value clears any earlier removal at this
      // level.
      IndexedEntryAccess.SetIndexedValue(entry, entryIndex, value, myStorageLayered, false, new IndexedEntryAccess.StorageKeyPrefixForIndexedValueAttrs(entry, entryIndex, keyIndices), myIsIgnoringReadonlyFlag, myTransaction);
    }

    public void RemoveIndexedValue(
      [NotNull] SettingsIndexedEntry entry,
      [NotNull] object entryIndex,
      [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      if (entryIndex == null) throw new ArgumentNullException("entryIndex");

      myLifetime.AssertIsAlive();

      IndexedEntryAccess.RemoveIndexedValue(entry, entryIndex, myStorageLayered, new IndexedEntryAccess.StorageKeyPrefixForIndexedValueAttrs(entry, entryIndex, keyIndices), myIsIgnoringReadonlyFlag, myTransaction, Logger.Interface);
    }

    [NotNull, Pure]
    public IEnumerable<object> EnumEntryIndices([NotNull] SettingsIndexedEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
    {
      if (entry == null) throw new ArgumentNullException("entry");

      myLifetime.AssertIsAlive();

      var keyEntity = StoreToStorageTranslation.SettingsEntry_To_StorageKey(entry, keyIndices, Logger.Interface);
      var entityValues = IndexedEntryAccess.EnumChildIndicesSerialized(keyEntity, myStorageLayered, myTransaction);

      // As in EnumKeyIndices, unreadable stored indices are logged and skipped.
      return
        entityValues.SelectNotNull(serialized => Logger.Catch(() =>
          SettingsEntryToSettingsStorageSerialization.DeserializeStorageKeyToEntryIndex(entry, serialized, Logger.Interface)));
    }

    public bool IsIndexedKeyDefined([NotNull] SettingsKey key, [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
    {
      if (key == null) throw new ArgumentNullException("key");

      // Walks from the key up through its parents; keys that are not indexed are passed over, and
      // true is returned only when no indexed key fails.
      for (SettingsKey currKey = key; currKey != null;)
      {
        SettingsIndexedKey indexedKey = currKey as SettingsIndexedKey;
        currKey = currKey.Parent;
        
        if (indexedKey != null)
        {
          // The storage key is built from the indexed key of this pass, so each indexed ancestor's
          // own defined flag is read.
          string keyEntity = StoreToStorageTranslation.SettingsKey_To_StorageKey(indexedKey, keyIndices, Logger.Interface);
          string definedKey = StoreToStorageTranslation.AppendMetadata(keyEntity, StoreToStorageTranslation.Metadata.KeyIndexDefined);

          // A key whose index is Missing.Value is only a placeholder, as EnumKeyIndices sets, so
          // it counts as not defined. The indexer throws if keyIndices is null or lacks this key,
          // so callers must supply an index for every indexed key in the chain.
          if (keyIndices[indexedKey] == Missing.Value)
            return false;

          // Only a stored true counts; a missing flag or the false written by DeleteIndexedKey
          // both mean not defined.
          if (myStorageLayered.GetObsolete(definedKey, myTransaction) as bool? != true)
            return false;
        }
      }
      return true;
    }

    [NotNull, Pure]
    public IEnumerable<object> EnumKeyIndices([NotNull] SettingsIndexedKey key, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices)
    {
      if (key == null) throw new ArgumentNullException("key");

      myLifetime.AssertIsAlive();

      if (!key.IsIndexed)
      {
        throw new InvalidOperationException(string.Format("Cannot enumerate key indices of settings key {0} because it's not an indexed key.", key.LocalName));
      }

      // The caller's dictionary is copied so marking this key below does not change it.
      var keyIndices = parentKeyIndices != null ? new Dictionary<SettingsKey, object>(parentKeyIndices) : new Dictionary<SettingsKey, object>();
      // The key being enumerated has no index yet, so Missing.Value stands in its place while the
      // storage path of its parent entity is built.
      keyIndices[key] = Missing.Value;

      string keyEntity = StoreToStorageTranslation.SettingsKey_To_StorageKey(key, keyIndices, Logger.Interface);
      IEnumerable<string> entityValues = IndexedEntryAccess.EnumChildIndicesSerialized(keyEntity, myStorageLayered, myTransaction);

      // Indices that fail to deserialize are logged and dropped instead of aborting the whole
      // enumeration.
      return entityValues.SelectNotNull(serialized => Logger.Catch(() =>
        SettingsEntryToSettingsStorageSerialization.DeserializeStorageKeyToKeyIndex(key, serialized, Logger.Interface)));
    }

    public void CreateIndexedKey([NotNull] SettingsIndexedKey key, [NotNull] IDictionary<SettingsKey, object> keyIndices)
    {
      if (key == null) throw new ArgumentNullException("key");
      if (keyIndices == null) throw new ArgumentNullException("keyIndices");

      string keyEntity = StoreToStorageTranslation.SettingsKey_To_StorageKey(key, keyIndices, Logger.Interface);
      string definedKey = StoreToStorageTranslation.AppendMetadata(keyEntity, StoreToStorageTranslation.Metadata.KeyIndexDefined);
      // Only the defined flag is written; no values are created under the key.
      myStorageLayered.SetObsolete(definedKey, true, myIsIgnoringReadonlyFlag, myTransaction);
    }

    public void DeleteIndexedKey([NotNull] SettingsIndexedKey key, [NotNull] IDictionary<SettingsKey, object> keyIndices)
    {
      if (key == null) throw new ArgumentNullException("key");
      if (keyIndices == null) throw new ArgumentNullException("keyIndices");

      string keyEntity = StoreToStorageTranslation.SettingsKey_To_StorageKey(key, keyIndices, Logger.Interface);
      string definedKey = StoreToStorageTranslation.AppendMetadata(keyEntity, StoreToStorageTranslation.Metadata.KeyIndexDefined);

      // Every stored key under this key's entity is cleared at this level before the defined flag
      // is touched.
      ICollection<string> keys = myStorageLayered.EnumKeysObsolete(keyEntity, myTransaction);

      foreach (string curr in keys)
        myStorageLayered.SetObsolete(curr, null, myIsIgnoringReadonlyFlag, myTransaction);

      // The flag is set to false instead of cleared so a true in a lower layer stays hidden; it is
      // written only when the layered read currently gives true.
      if (Equals(myStorageLayered.GetObsolete(definedKey, myTransaction), true))
        myStorageLayered.SetObsolete(definedKey, false, myIsIgnoringReadonlyFlag, myTransaction);
    }

    #region Implementation of IContextBoundSettingsStore
    ISettingsSchema IContextBoundSettingsStore.Schema
    {
      get { return myStore.Schema; }
    }

    IEnumerable<ISettingsStorageMountPoint> IContextBoundSettingsStore.InvolvedMountPoints
    {
      // Always empty here, so callers see no mount points through this store.
      get { return Enumerable.Empty<ISettingsStorageMountPoint>(); }
    }

    bool IContextBoundSettingsStore.IsIgnoringReadonlyFlag
    {
      get { return myIsIgnoringReadonlyFlag; }
      set { myIsIgnoringReadonlyFlag = value; }
    }

    public ISettingsStore SettingsStore
    {
      get { return myStore; }
    }

    public void CopyTo(IContextBoundSettingsStore target, ILogger logger)
    {
      throw new NotImplementedException();
    }

    public SettingsStoreChangeArgs GetSnapshot(SettingsKey keyRoot, IDictionary<SettingsKey, object> keyIndices)
    {
      throw new NotImplementedException();
    }

    IDictionary<object, object> IContextBoundSettingsStore.EnumIndexedValues(SettingsIndexedEntry entry, IDictionary<SettingsKey, object> keyIndices)
    {
      throw new NotImplementedException();
    }

    IEnumerable<object> IContextBoundSettingsStore.EnumIndexedKey(SettingsIndexedKey key, IDictionary<SettingsKey, object> parentKeyIndices)
    {
      throw new NotImplementedException();
    }

    object[] IContextBoundSettingsStore.GetValues(IList<SettingsScalarEntry> entries, IDictionary<SettingsKey, object> keyIndices)
    {
      throw new NotImplementedException();
    }
    #endregion

    public static class IndexedEntryAccess
    {
      [NotNull]
      internal static IEnumerable<string> EnumChildIndicesSerialized([NotNull] string storagekeyIndexedEntity, [NotNull] SettingsStorageOnMountPoints storage, [CanBeNull] ISettingsStorageTransactionContext transaction)
      {
        if (storagekeyIndexedEntity == null) throw new ArgumentNullException("storagekeyIndexedEntity");
        if (storage == null) throw new ArgumentNullException("storage");

        var keys = storage.EnumKeysObsolete(storagekeyIndexedEntity, transaction);
        // Child keys look like the entity key, a separator, the value prefix character, then the
        // serialized index, optionally followed by a separator and deeper path. For an entity of
        // length 10, the prefix character sits at position 11 and the index text starts at 12.
        var temp =
          from key in keys
          let valuePrefixStartIndex = (storagekeyIndexedEntity.Length + 1)
          where key.Length > valuePrefixStartIndex + 1 && key[valuePrefixStartIndex] == StoreToStorageTranslation.PathComposition.ValueInLocalNamePrefix
          let subKeyStartIndex = key.IndexOf(StoreToStorageTranslation.PathComposition.KeyPathSeparator, valuePrefixStartIndex)
          select subKeyStartIndex < 0 ? key.Substring(valuePrefixStartIndex + 1) : key.Substring(valuePrefixStartIndex + 1, subKeyStartIndex - (valuePrefixStartIndex + 1));

        // Several keys under one index (value, removed marker, nested keys) yield the same index
        // text, so duplicates are dropped.
        return temp.Distinct();
      }

      [CanBeNull]
      internal static object GetIndexedEntryValue([NotNull] SettingsIndexedEntry entry,
                                                  [NotNull] SettingsStorageOnMountPoints storage,
                                                  [NotNull] StorageKeyPrefixForIndexedValueAttrs storageKeyPrefixForIndexedValueAttrs, 
                                                  [CanBeNull] ISettingsStorageTransactionContext transaction,
                                                  ILogger logger)
      {
        if (entry == null) throw new ArgumentNullException("entry");
        if (storage == null) throw new ArgumentNullException("storage");
        if (storageKeyPrefixForIndexedValueAttrs == null) throw new ArgumentNullException("storageKeyPrefixForIndexedValueAttrs");

        bool isMappingRemoved = false;
        // The value key is read through the layered view, so a lower layer's value is seen when
        // the top layer has none; the removed marker is then read only from the mount that
        // supplied that value, so a marker in another layer has no effect on it.
        var storageValue = storage.GetExObsolete(storageKeyPrefixForIndexedValueAttrs + StoreToStorageTranslation.Metadata.EntryIndexedValue, transaction);
        
        // if storage value is absent it means such value is not stored or is removed
        if (storageValue.Value == null) return null;

        var mapRemoved = storageValue.Mount.MountGetObsolete(storageKeyPrefixForIndexedValueAttrs + StoreToStorageTranslation.Metadata.EntryIndexRemoved, transaction);
        if (Equals(mapRemoved, true))
          isMappingRemoved = true;

        // Returns null both when the value is missing and when its own mount marks it removed, so
        // callers cannot tell a removed mapping from one never stored.
        return isMappingRemoved ? null : SettingsEntryToSettingsStorageSerialization.DeserializeStorageValueToEntryValue(entry, storageValue.Value, logger);
      }

      internal static void SetIndexedValue([NotNull] SettingsIndexedEntry entry,
                                           [NotNull] object entryIndex,
                                           [CanBeNull] object value,
                                           [NotNull] SettingsStorageOnMountPoints storage,
                                           bool isMappingValueRemoved,
                                           [NotNull] StorageKeyPrefixForIndexedValueAttrs storageKeyPrefixForIndexedValueAttrs, 
                                           bool isIgnoreReadonlyFlag,
                                           [CanBeNull] ISettingsStorageTransactionContext transaction)
      {
        if (entry == null) throw new ArgumentNullException("entry");
        if (entryIndex == null) throw new ArgumentNullException("entryIndex");
        if (storage == null) throw new ArgumentNullException("storage");
        if (storageKeyPrefixForIndexedValueAttrs == null) throw new ArgumentNullException("storageKeyPrefixForIndexedValueAttrs");

        // The value is written even when the mapping is being marked removed, because
        // GetIndexedEntryValue returns null before checking the marker when no value is found.
        storage.SetObsolete(storageKeyPrefixForIndexedValueAttrs + StoreToStorageTranslation.Metadata.EntryIndexedValue, SettingsEntryToSettingsStorageSerialization.SerializeEntryValueToStorageValue(entry, value, Logger.Interface), isIgnoreReadonlyFlag, transaction);
        // The marker is written on every set: true only when masking a removed value, null
        // otherwise, so an ordinary set also clears an earlier removal at this level.
        storage.SetObsolete(storageKeyPrefixForIndexedValueAttrs + StoreToStorageTranslation.Metadata.EntryIndexRemoved, isMappingValueRemoved ? true : (object)null, isIgnoreReadonlyFlag, transaction);
      }

      internal static void RemoveIndexedValue([NotNull] SettingsIndexedEntry entry, 
                                              [NotNull] object entryIndex,
                                              [NotNull] SettingsStorageOnMountPoints storage, 
                                              [NotNull] StorageKeyPrefixForIndexedValueAttrs storageKeyPrefixForIndexedValueAttrs, 
                                              bool isIgnoreReadonlyFlag,
                                              [CanBeNull] ISettingsStorageTransactionContext transaction, 
                                              ILogger logger)
      {
        if (entry == null) throw new ArgumentNullException("entry");
        if (entryIndex == null) throw new ArgumentNullException("entryIndex");
        if (storage == null) throw new ArgumentNullException("storage");
        if (storageKeyPrefixForIndexedValueAttrs == null) throw new ArgumentNullException("storageKeyPrefixForIndexedValueAttrs");

        // Both keys are cleared first so the check below sees only what lower layers hold; without
        // this order a value stored at this level would always look inherited and would always be
        // masked.
        storage.SetObsolete(storageKeyPrefixForIndexedValueAttrs + StoreToStorageTranslation.Metadata.EntryIndexedValue, null, isIgnoreReadonlyFlag, transaction);
        storage.SetObsolete(storageKeyPrefixForIndexedValueAttrs + StoreToStorageTranslation.Metadata.EntryIndexRemoved, null, isIgnoreReadonlyFlag, transaction);

        // if something had been removed we save that as default just to mark this map deleted
        if (ContextBoundSettingsStore.IndexedEntryAccess.GetIndexedEntryValue(entry, storage, storageKeyPrefixForIndexedValueAttrs, transaction, logger) != null)
          SetIndexedValue(entry, entryIndex, entry.IndexedValueClrType.Bind().GetDefaultValue(), storage, true, storageKeyPrefixForIndexedValueAttrs, isIgnoreReadonlyFlag, transaction);
      }

      /// <summary>
      /// Designed for access optimization and mistake prevention.
      /// Contains denormalized indexed entry prefix and key indices for test without location knoweledge.
      /// when accessing indices of indexed key (indices of keys indices parents)
      /// </summary>
      public class StorageKeyPrefixForIndexedValueAttrs
      {
        [CanBeNull]
        public readonly IDictionary<SettingsKey, object> KeyIndices;
        [NotNull]
        public readonly string Prefix;
        [NotNull]
        public readonly string EntryRootStorageKey;

        public StorageKeyPrefixForIndexedValueAttrs([NotNull] SettingsIndexedEntry entry, [NotNull] object entryIndex, [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
        {
          KeyIndices = keyIndices;
          if (entry == null) throw new ArgumentNullException("entry");
          if (entryIndex == null) throw new ArgumentNullException("entryIndex");

          // KeyIndices is assigned before the argument checks, but the checks still throw before
          // any storage key is built.
          EntryRootStorageKey = StoreToStorageTranslation.SettingsEntry_To_StorageKey(entry, keyIndices, Logger.Interface);

          string serializedEntryIndex = SettingsEntryToSettingsStorageSerialization.SerializeEntryIndexToStorageKey(entry, entryIndex, Logger.Interface);
          // When the index cannot be serialized the prefix points at an invalid-index metadata
          // area, so reads and writes go to a fixed place instead of a malformed path.
          if (serializedEntryIndex != null)
          {
            // Prefix ends with the metadata prefix, so appending a metadata name gives the full
            // key of that attribute; ToString returns Prefix so the object can be joined with
            // strings directly.
            Prefix = EntryRootStorageKey + StoreToStorageTranslation.PathComposition.KeyPathSeparator + StoreToStorageTranslation.PathComposition.ValueInLocalNamePrefix +
                     serializedEntryIndex + StoreToStorageTranslation.PathComposition.KeyPathSeparator + StoreToStorageTranslation.PathComposition.MetadataPrefix;
          }
          else
            Prefix = EntryRootStorageKey + StoreToStorageTranslation.PathComposition.KeyPathSeparator + StoreToStorageTranslation.PathComposition.MetadataPrefix +
                     StoreToStorageTranslation.Metadata.InvalidEntryIndex + StoreToStorageTranslation.PathComposition.KeyPathSeparator + StoreToStorageTranslation.PathComposition.MetadataPrefix;
        }

        public override string ToString()
        {
          return Prefix;
        }
      }
    }
  }
}
