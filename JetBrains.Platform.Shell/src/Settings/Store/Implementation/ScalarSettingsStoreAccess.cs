/*
 * Reads and writes scalar and indexed settings values, and the "defined" flags of indexed keys, on
 * a storage mount point. Every operation builds a KeyPathComponents list from the entry's parent
 * key and the key indices, appends the entry component, then appends one trailing metadata
 * component before calling MountGetRaw, MountSetRaw or MountEraseRaw. The trailing component
 * selects the value slot, the indexed-value slot, the index-removed flag or the key-defined flag.
 * Reads first pass FillKeyPathComponents a callback that checks the key-defined flag and fall back
 * to the entry's default when that check fails; writes build the path without it. Exceptions from
 * storage and serialization are logged through the logger and not rethrown.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Logging;
using JetBrains.Application.Settings.Storage;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Store.Implementation
{
  public static class ScalarSettingsStoreAccess
  {
    /// <summary>
    /// When isWritingDefaultValues is false, a value equal to the entry's default is written as
    /// null, which clears the slot instead of storing the default. When it is true, the comparison
    /// is skipped and the value is always serialized and stored.
    /// </summary>
    public static void SetValue([NotNull] ISettingsStorageMountPoint mount, [NotNull] SettingsScalarEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [NotNull] object value, bool isWritingDefaultValues, ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (entry == null) throw new ArgumentNullException("entry");
      if (logger == null) throw new ArgumentNullException("logger");

      bool isValueDefault = false;
      if (!isWritingDefaultValues)
      {
        try
        {
          // If computing the default throws, the error is logged and isValueDefault stays false,
          // so the value is serialized and written.
          isValueDefault = Equals(value, entry.GetDefaultValueInEntryMemberType());
        }
        catch (Exception e)
        {
          logger.LogAlgorithmError(e);
        }
      }

      // 16 is only the list's starting capacity; the path grows as components are added.
      KeyPathComponents keyPathComponents = new KeyPathComponents(new List<KeyPathComponent>(16));
      // The defined-flag check is skipped, so a write does not require the indexed parent keys to
      // be marked defined first.
      FillKeyPathComponentsWithoutChecking(keyPathComponents, entry, null, keyIndices, logger);
      // The scalar value lives in this dedicated slot under the entry path, separate from the
      // indexed-value and removed-flag slots.
      keyPathComponents.Components.Add(StoreToStorageTranslation.Metadata.AsPathComponent.EntryValueComponent);

      try
      {
        if (isValueDefault)
          mount.MountSetRaw(keyPathComponents, null, transaction, logger);
        else
        {
          object storageValue = SettingsEntryToSettingsStorageSerialization.SerializeEntryValueToStorageValue(entry, value, logger);
          // A null result from serialization skips the write, so any value already stored at this
          // path stays as it was.
          if (storageValue != null)
            mount.MountSetRaw(keyPathComponents, storageValue, transaction, logger);
        }
      }
      catch (Exception e)
      {
        // Failures are logged only; the caller gets no signal that the write did not happen.
        logger.LogAlgorithmError(e);
      }
    }

    /// <summary>
    /// Uses the same path as SetValue and writes null to the value slot, so a later GetValue finds
    /// nothing there and returns the entry's default.
    /// </summary>
    public static void ResetValue(
      [NotNull] ISettingsStorageMountPoint mount, [NotNull] SettingsScalarEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (entry == null) throw new ArgumentNullException("entry");
      if (logger == null) throw new ArgumentNullException("logger");

      KeyPathComponents keyPathComponents = new KeyPathComponents(new List<KeyPathComponent>(16));
      FillKeyPathComponentsWithoutChecking(keyPathComponents, entry, null, keyIndices, logger);
      keyPathComponents.Components.Add(StoreToStorageTranslation.Metadata.AsPathComponent.EntryValueComponent);

      try
      {
        mount.MountSetRaw(keyPathComponents, null, transaction, logger);
      }
      catch (Exception e)
      {
        logger.LogAlgorithmError(e);
      }
    }

    // When the method returns null, the value couldn't be read
    // In this case, the caller can use defaults
    [CanBeNull]
    public static object GetValue(
      [NotNull] ISettingsStorageMountPoint mount, [NotNull] SettingsScalarEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (entry == null) throw new ArgumentNullException("entry");
      if (logger == null) throw new ArgumentNullException("logger");

      KeyPathComponents keyPathComponents = new KeyPathComponents(new List<KeyPathComponent>(16));
      // If a key in the parent chain is not marked defined, the storage is not read at all and the
      // entry's default is returned.
      if (!FillKeyPathComponentsAndCheckIsDefined(keyPathComponents, mount, entry, null, keyIndices, transaction, logger))
        return entry.GetDefaultValueInEntryMemberType();

      try
      {
        // The value component is appended only after the check, because the check callback works
        // on the key path without it.
        keyPathComponents.Components.Add(StoreToStorageTranslation.Metadata.AsPathComponent.EntryValueComponent);
        object storageValue = mount.MountGetRaw(keyPathComponents, transaction, logger);
        // A null read means nothing is stored, so control falls through to the default below.
        if (storageValue != null)
          return SettingsEntryToSettingsStorageSerialization.DeserializeStorageValueToEntryValue(entry, storageValue, logger);
      }
      catch (Exception e)
      {
        logger.LogAlgorithmError(e);
      }

      // The default is computed in its own try, so a failing default yields null, matching the
      // null contract described above.
      try
      {
        return entry.GetDefaultValueInEntryMemberType();
      }
      catch (Exception e)
      {
        logger.LogAlgorithmError(e);
        return null;
      }
    }

    // When the method returns null, the value couldn't be read
    // In this case, the caller can use defaults
    [CanBeNull]
    public static object GetIndexedValue(
      [NotNull] ISettingsStorageMountPoint mount, [NotNull] SettingsScalarEntry entry, [NotNull] object entryindex, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      if (entry == null) throw new ArgumentNullException("entry");
      if (logger == null) throw new ArgumentNullException("logger");

      KeyPathComponents keyPathComponents = new KeyPathComponents(new List<KeyPathComponent>(16));
      // entryindex is passed through, so the entry component identifies one index of the entry
      // rather than the entry as a whole.
      if (!FillKeyPathComponentsAndCheckIsDefined(keyPathComponents, mount, entry, entryindex, keyIndices, transaction, logger))
        return entry.GetDefaultValueInEntryMemberType();

      try
      {
        keyPathComponents.Components.Add(StoreToStorageTranslation.Metadata.AsPathComponent.EntryIndexedValueComponent);
        object storageValue = mount.MountGetRaw(keyPathComponents, transaction, logger);
        // Unlike GetValue, a missing indexed value returns null rather than the default, so the
        // caller can tell that nothing was read.
        if (storageValue == null)
          return null;

        // The same list is reused by swapping the last component, which turns the value path into
        // the sibling removed-flag path.
        keyPathComponents.Components[keyPathComponents.Components.Count - 1] = StoreToStorageTranslation.Metadata.AsPathComponent.EntryIndexRemovedComponent;
        object flagIndexRemoved = mount.MountGetRaw(keyPathComponents, transaction, logger);
        // A removal record (flag equal to boxed True) hides whatever placeholder value is stored,
        // so a removed index reads as null.
        if (Equals(flagIndexRemoved, BooleanBoxes.True))
          return null;

        return SettingsEntryToSettingsStorageSerialization.DeserializeStorageValueToEntryValue(entry, storageValue, logger);
      }
      catch (Exception e)
      {
        logger.LogAlgorithmError(e);
      }

      try
      {
        return entry.GetDefaultValueInEntryMemberType();
      }
      catch (Exception e)
      {
        logger.LogAlgorithmError(e);
        return null;
      }
    }

    /// <summary>
    /// Passes false for isForcingRemovalRecord; with a non-null value that flag is not consulted.
    /// </summary>
    public static void SetIndexedValue(
      [NotNull] ISettingsStorageMountPoint mount,
      [NotNull] SettingsIndexedEntry entry, [NotNull] object entryindex, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [NotNull] object value, ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      SetIndexedValueCore(mount, entry, entryindex, keyIndices, value, false, transaction, logger);
    }

    public static void RemoveIndexedValue([NotNull] ISettingsStorageMountPoint mount, [NotNull] SettingsIndexedEntry entry, [NotNull] object entryindex, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, bool isForcingRemovalRecord, ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      // A null value sends SetIndexedValueCore into its removal branch.
      SetIndexedValueCore(mount, entry, entryindex, keyIndices, null, isForcingRemovalRecord, transaction, logger);
    }

    /// <summary>
    /// Has three outcomes: store the value and clear the removal flag; write a removal record
    /// (placeholder value plus flag True); or clear both slots.
    /// </summary>
    private static void SetIndexedValueCore(
      [NotNull] ISettingsStorageMountPoint mount, [NotNull] SettingsIndexedEntry entry, [NotNull] object entryindex, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [CanBeNull] object value, bool isForcingRemovalRecord, ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      KeyPathComponents keyPathComponents = new KeyPathComponents(new List<KeyPathComponent>(16));
      FillKeyPathComponentsWithoutChecking(keyPathComponents, entry, entryindex, keyIndices, logger);
      keyPathComponents.Components.Add(StoreToStorageTranslation.Metadata.AsPathComponent.EntryIndexedValueComponent);
      try
      {
        if (value != null)
        {
          object storageValue = SettingsEntryToSettingsStorageSerialization.SerializeEntryValueToStorageValue(entry, value, logger);
          if (storageValue != null)
          {
            // The value is written first, then the removed flag is cleared, so a removal record
            // left by an earlier forced removal no longer hides the new value.
            mount.MountSetRaw(keyPathComponents, storageValue, transaction, logger);

            keyPathComponents.Components[keyPathComponents.Components.Count - 1] = StoreToStorageTranslation.Metadata.AsPathComponent.EntryIndexRemovedComponent;
            mount.MountSetRaw(keyPathComponents, null, transaction, logger);
          }
        }
        else
        {
          if (isForcingRemovalRecord)
          {
            // The placeholder is the storage default for the indexed value type. GetIndexedValue
            // then finds a non-null value, reads flag True and returns null, so the record reads
            // as "removed" rather than "missing".
            mount.MountSetRaw(keyPathComponents, SettingsStorageHelpers.GetStorageDefaultValue(entry.SettingsStorageIndexedValueType), transaction, logger);
            keyPathComponents.Components[keyPathComponents.Components.Count - 1] = StoreToStorageTranslation.Metadata.AsPathComponent.EntryIndexRemovedComponent;
            mount.MountSetRaw(keyPathComponents, BooleanBoxes.True, transaction, logger);
          }
          else
          {
            // A non-forced removal clears both slots, leaving no trace of the index at this mount.
            mount.MountSetRaw(keyPathComponents, null, transaction, logger);
            keyPathComponents.Components[keyPathComponents.Components.Count - 1] = StoreToStorageTranslation.Metadata.AsPathComponent.EntryIndexRemovedComponent;
            mount.MountSetRaw(keyPathComponents, null, transaction, logger);
          }
        }
      }
      catch (Exception e)
      {
        logger.LogAlgorithmError(e);
      }
    }

    /// <summary>
    /// Returns true only when the whole key chain passes the defined-flag check, using the
    /// SettingsKey overload with no entry component appended.
    /// </summary>
    public static bool IsIndexedKeyDefined([NotNull] ISettingsStorageMountPoint mount, [NotNull] SettingsKey key, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (key == null) throw new ArgumentNullException("key");

      KeyPathComponents keyPathComponents = new KeyPathComponents(new List<KeyPathComponent>(16));
      return FillKeyPathComponentsAndCheckIsDefined(keyPathComponents, mount, key, keyIndices, transaction, logger);
    }

    public static void CreateIndexedKey([NotNull] ISettingsStorageMountPoint mount, [NotNull] SettingsKey key, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (key == null) throw new ArgumentNullException("key");

      KeyPathComponents keyPathComponents = new KeyPathComponents(new List<KeyPathComponent>(16));
      // The callback receives the path of each subkey as it is built and marks that subkey as
      // defined at this mount.
      StoreToStorageTranslation.FillKeyPathComponents(
        keyPathComponents, key, keyIndices, logger,
        keyPathComponentsSubkey =>
          {
            IList<KeyPathComponent> components = keyPathComponentsSubkey.Components;
            // When the last component holds AtInvalidKeyIndex, the callback returns false without
            // writing any flag.
            if (components[components.Count - 1].Content == StoreToStorageTranslation.Metadata.WithMetadataPrefixComposed.AtInvalidKeyIndex)
              return false;

            keyPathComponentsSubkey.Components.Add(StoreToStorageTranslation.Metadata.AsPathComponent.KeyIndexDefinedComponent);
            try
            {
              mount.MountSetRaw(keyPathComponentsSubkey, BooleanBoxes.True, transaction, logger);
              return true;
            }
            catch (Exception e)
            {
              logger.LogAlgorithmError(e);
              // A failed write is logged but still reported to FillKeyPathComponents as success.
              return true;
            }
            finally
            {
              // Removing the flag component in finally returns the shared list to the plain subkey
              // path, whether or not the write threw.
              keyPathComponentsSubkey.Components.RemoveAt(keyPathComponentsSubkey.Components.Count - 1);
            }
          });
    }

    /// <summary>
    /// Erases everything stored under the key if the key is currently defined, then sets its
    /// defined flag to False (forced removal record) or clears it with null.
    /// </summary>
    public static void DeleteIndexedKey([NotNull] ISettingsStorageMountPoint mount, [NotNull] SettingsKey key, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, bool isForcingRemovalRecord, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (key == null) throw new ArgumentNullException("key");

      // The list is built by the checking overload, so the erase below uses the full key path only
      // when the check returned true.
      KeyPathComponents keyPathComponents = new KeyPathComponents(new List<KeyPathComponent>());
      bool isKeyAlreadyPresent = FillKeyPathComponentsAndCheckIsDefined(keyPathComponents, mount, key, keyIndices, transaction, logger);

      if (isKeyAlreadyPresent)
      {
        try
        {
          mount.MountEraseRaw(keyPathComponents, transaction, logger);
        }
        catch (Exception e)
        {
          logger.LogAlgorithmError(e);
        }
      }

      try
      {
        keyPathComponents.Components.Add(StoreToStorageTranslation.Metadata.AsPathComponent.KeyIndexDefinedComponent);
        // Both False and null fail the check in FillKeyPathComponentsAndCheckIsDefined_CheckKey,
        // which accepts only True. False, however, stays stored as an explicit removal record.
        mount.MountSetRaw(keyPathComponents, isForcingRemovalRecord ? BooleanBoxes.False : null, transaction, logger);
      }
      catch (Exception e)
      {
        logger.LogAlgorithmError(e);
      }
    }

    /// <summary>
    /// Runs the defined check over the entry's parent key. On failure it returns false before the
    /// entry component is appended, and callers then return the default without using the path.
    /// </summary>
    private static bool FillKeyPathComponentsAndCheckIsDefined(
      KeyPathComponents keyPathComponents, [NotNull] ISettingsStorageMountPoint mount, [NotNull] SettingsEntry entry, [CanBeNull] object indexToEntry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      if (!StoreToStorageTranslation.FillKeyPathComponents(keyPathComponents, entry.Parent, keyIndices, logger,
        components => FillKeyPathComponentsAndCheckIsDefined_CheckKey(components, mount, transaction, logger)))
      {
        return false;
      }

      StoreToStorageTranslation.AppendEntryKeyPathComponent(keyPathComponents, entry, indexToEntry, keyIndices, logger);
      return true;
    }

    private static bool FillKeyPathComponentsAndCheckIsDefined(KeyPathComponents keyPathComponents, [NotNull] ISettingsStorageMountPoint mount, [NotNull] SettingsKey key, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      return StoreToStorageTranslation.FillKeyPathComponents(keyPathComponents, key, keyIndices, logger,
        components => FillKeyPathComponentsAndCheckIsDefined_CheckKey(components, mount, transaction, logger));
    }

    /// <summary>
    /// Appends the defined-flag component, reads it and removes it again in finally, leaving the
    /// list exactly as the caller passed it. Null, False and a read failure all count as "not
    /// defined".
    /// </summary>
    private static bool FillKeyPathComponentsAndCheckIsDefined_CheckKey(
      KeyPathComponents keyPathComponents, ISettingsStorageMountPoint mount,
      ISettingsStorageTransactionContext transaction, ILogger logger)
    {
      // This is highly performance critical block. Hence we're not checking arguments for nessesary not null.

      IList<KeyPathComponent> components = keyPathComponents.Components;
      if (components == null)
        throw new InvalidOperationException("Components are NULL.");

      components.Add(StoreToStorageTranslation.Metadata.AsPathComponent.KeyIndexDefinedComponent);

      object storageValue;
      try
      {
        storageValue = mount.MountGetRaw(keyPathComponents, transaction, logger);
      }
      catch (Exception e)
      {
        logger.LogAlgorithmError(e);
        return false;
      }
      finally
      {
        components.RemoveAt(components.Count - 1);
      }

      // Only a stored boxed True makes the key count as defined.
      return Equals(storageValue, BooleanBoxes.True);
    }

    /// <summary>
    /// Builds the same path shape as the checking overload, but passes a null callback, so no
    /// storage reads happen while the key path is built.
    /// </summary>
    private static void FillKeyPathComponentsWithoutChecking(KeyPathComponents keyPathComponents, [NotNull] SettingsEntry entry, [CanBeNull] object indexToEntry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [NotNull] ILogger logger)
    {
      StoreToStorageTranslation.FillKeyPathComponents(keyPathComponents, entry.Parent, keyIndices, logger, null);
      StoreToStorageTranslation.AppendEntryKeyPathComponent(keyPathComponents, entry, indexToEntry, keyIndices, logger);
    }
  }
}
