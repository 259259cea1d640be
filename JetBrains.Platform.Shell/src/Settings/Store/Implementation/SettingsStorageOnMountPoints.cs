/*
 * Presents an ordered array of settings mount points as one ISettingsStorage. Reads probe the
 * mounts from index 0 and return the first non-null value, plain writes go to a single chosen
 * mount, and erases reach every mount that IsMountWritable accepts. SetSmartRaw walks the layers
 * in reverse and decides for each one whether to write, keep or clear a key, so that the merged
 * read ends up showing the requested value. Each mount call is wrapped so that its exceptions go
 * to the logger. The mount list is fetched from the shared mounts info on every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.dataStructures;
using JetBrains.Annotations;

namespace JetBrains.Application.Settings.Store.Implementation
{
  /// <summary>
  /// Keeps no settings data of its own. Every operation delegates to the mounts from myMountsInfo,
  /// whose Mounts array is read again on each call, so a changed mount set is picked up without
  /// rebuilding this object.
  /// </summary>
  public class SettingsStorageOnMountPoints : ISettingsStorage
  {
    /// <summary>
    /// Display name only: returned by Name and quoted in ToString.
    /// </summary>
    [NotNull] private readonly string myName;
    /// <summary>
    /// Source of the mount array and, for SetSmartRaw, of the writable layer. Every read tries
    /// index 0 first.
    /// </summary>
    [NotNull] private readonly ContextBoundSettingsStoreTransient.IContextBoundMountsInfo myMountsInfo;

    /// <summary>
    /// Receives every exception caught from a mount. LogOrThrowException may either log the
    /// exception or rethrow it, depending on the logger.
    /// </summary>
    [NotNull]
    private readonly ILogger myLogger;

    public SettingsStorageOnMountPoints([NotNull] string name, [NotNull] ContextBoundSettingsStoreTransient.IContextBoundMountsInfo mountsinfo, [NotNull] ILogger logger)
    {
      // All three arguments are required, so later calls never meet null members.
      if (name == null) throw new ArgumentNullException("name");
      if (mountsinfo == null) throw new ArgumentNullException("mountsinfo");
      if (logger == null) throw new ArgumentNullException("logger");
      myName = name;
      myMountsInfo = mountsinfo;
      myLogger = logger;
    }

    #region ISettingsStorage

    #region Get & Set

    [Obsolete("Use GetRaw", false)]
    [CanBeNull]
    public object GetObsolete([NotNull] string key, [CanBeNull] ISettingsStorageTransactionContext transaction)
    {
      // Mounts are probed in array order, so a value in an earlier mount hides the same key in
      // later ones.
      foreach (var mount in myMountsInfo.Mounts)
      {
        object value = null;
        try
        {
          value = mount.MountGetObsolete(key, transaction);
        }
        catch (Exception ex)
        {
          // If the logger only logs, the loop goes on to the next mount, and one failing mount
          // does not block the rest.
          myLogger.LogOrThrowException(ex, new AlgorithmExorigin());
        }
        // Null means "not set here", so a mount cannot store an explicit null that masks later
        // mounts.
        if (value != null)
          return value;
      }
      return null;
    }

    [CanBeNull]
    public object GetRaw(KeyPathComponents keyPathComponentsWithEmptySlot, ISettingsStorageTransactionContext transaction)
    {
      // Uses the same first-non-null rule as GetObsolete, passing the structured key unchanged to
      // each mount.
      foreach (var mount in myMountsInfo.Mounts)
      {
        object value = null;
        try
        {
          value = mount.MountGetRaw(keyPathComponentsWithEmptySlot, transaction, myLogger);
        }
        catch (Exception ex)
        {
          myLogger.LogOrThrowException(ex, new AlgorithmExorigin());
        }
        if (value != null)
          return value;
      }
      return null;
    }

    [CanBeNull, Obsolete]
    public ValueFromMount GetExObsolete([NotNull] string key, [CanBeNull] ISettingsStorageTransactionContext transaction)
    {
      // An index loop, so the position of the hit can be reported as Layer.
      for (var i = 0; i < myMountsInfo.Mounts.Length; i++)
      {
        try
        {
          ISettingsStorageMountPoint mount = myMountsInfo.Mounts[i];
          object value = mount.MountGetObsolete(key, transaction);
          if (value != null)
          {
            return new ValueFromMount
            {
              Value = value,
              Mount = mount,
              Layer = i
            };
          }
        }
        catch (Exception ex)
        {
          myLogger.LogOrThrowException(ex, new AlgorithmExorigin());
        }
      }
      // On a miss every field is default: Value and Mount are null and Layer is 0. Callers must
      // test Value or Mount, because Layer 0 alone also means the first mount.
      return new ValueFromMount();
    }

    /// <summary>
    /// The caller's logger is handed to the mount, while exceptions the mount throws go to this
    /// object's own logger.
    /// </summary>
    public ValueFromMount GetExRaw([NotNull] KeyPathComponents keyPathComponentsWithEmptySlot, [CanBeNull] ISettingsStorageTransactionContext transaction, [NotNull] ILogger logger)
    {
      for (int i = 0; i < myMountsInfo.Mounts.Length; i++)
      {
        try
        {
          ISettingsStorageMountPoint mount = (myMountsInfo.Mounts[i]);
          object value = mount.MountGetRaw(keyPathComponentsWithEmptySlot, transaction, logger);
          if (value != null)
          {
            return new ValueFromMount
            {
              Value = value,
              Mount = mount,
              Layer = i
            };
          }
        }
        catch (Exception ex)
        {
          myLogger.LogOrThrowException(ex, new AlgorithmExorigin());
        }
      }
      return new ValueFromMount();
    }

    [Obsolete("Use SetRaw", false)]
    public void SetObsolete([NotNull] string key, [CanBeNull] object value, bool isIgnoreReadonlyFlag, [CanBeNull] ISettingsStorageTransactionContext transaction)
    {
      ISettingsStorageMountPoint[] mounts = myMountsInfo.Mounts;

      ISettingsStorageMountPoint mountToSet;
      // When the readonly flag is ignored, any mount without IsDefaultValues qualifies; otherwise
      // the mount must carry IsWritable. Only the first match in array order is written.
      if (isIgnoreReadonlyFlag)
      {
        mountToSet = mounts.FirstOrDefault(mount => (mount.Flags & MountPointFlags.IsDefaultValues) == 0);
        // If the logger just logs, mountToSet stays null and the guarded write below is skipped.
        if (mountToSet == null)
          myLogger.LogOrThrowException(new InvalidOperationException("Cannot set a value because there are no mounting points in this context."), new OuterWorldExorigin());
      }
      else
      {
        mountToSet = mounts.FirstOrDefault(mount => (mount.Flags & MountPointFlags.IsWritable) != 0);
        if (mountToSet == null)
          myLogger.LogOrThrowException(new InvalidOperationException("Cannot set a value because there are no writable mounting points in this context."), new OuterWorldExorigin());
      }

      try
      {
        if (mountToSet != null)
          mountToSet.MountSetObsolete(key, value, transaction);
      }
      catch (Exception ex)
      {
        myLogger.LogOrThrowException(ex, new AlgorithmExorigin());
      }
    }

    /// <summary>
    /// Chooses the mount the same way as SetObsolete. Other mounts are left alone, so a later
    /// GetRaw can still return a value held by a mount earlier in the array than the one written.
    /// </summary>
    public void SetRaw(KeyPathComponents keyPathComponentsWithEmptySlot, [CanBeNull] object value, bool isIgnoreReadonlyFlag, [CanBeNull] ISettingsStorageTransactionContext transaction)
    {
      ISettingsStorageMountPoint[] mounts = myMountsInfo.Mounts;

      ISettingsStorageMountPoint mountToSet;
      if (isIgnoreReadonlyFlag)
      {
        mountToSet = mounts.FirstOrDefault(mount => (mount.Flags & MountPointFlags.IsDefaultValues) == 0);
        if (mountToSet == null)
          myLogger.LogOrThrowException(new InvalidOperationException("Cannot set a value because there are no mounting points in this context."), new OuterWorldExorigin());
      }
      else
      {
        mountToSet = mounts.FirstOrDefault(mount => (mount.Flags & MountPointFlags.IsWritable) != 0);
        if (mountToSet == null)
          myLogger.LogOrThrowException(new InvalidOperationException("Cannot set a value because there are no writable mounting points in this context."), new OuterWorldExorigin());
      }

      try
      {
        if (mountToSet != null)
          mountToSet.MountSetRaw(keyPathComponentsWithEmptySlot, value, transaction, myLogger);
      }
      catch (Exception ex)
      {
        myLogger.LogOrThrowException(ex, new AlgorithmExorigin());
      }
    }

    /// <summary>
    /// Overload without a secondary value. Passing null for valueSecondary means the secondary read
    /// and write branches never run.
    /// </summary>
    public SetSmartResult SetSmartRaw(KeyPathComponents keyPathComponentsWithEmptySlot, [NotNull] object valuePrimary, SetFlags flags, [CanBeNull] ISettingsStorageTransactionContext transaction)
    {
      KeyPathComponent temp = default(KeyPathComponent);
      return SetSmartRaw(keyPathComponentsWithEmptySlot, valuePrimary, flags, transaction, ref temp, null);
    }

    /// <summary>
    /// Makes the merged value equal valuePrimary while writing little: each writable layer gets the
    /// value, keeps it, or has it cleared, depending on what the layers already walked hold.
    /// </summary>
    public SetSmartResult SetSmartRaw(KeyPathComponents keyPathComponentsWithEmptySlot, [NotNull] object valuePrimary, SetFlags flags, [CanBeNull] ISettingsStorageTransactionContext transaction,
      ref KeyPathComponent componentSecondary, [CanBeNull] object valueSecondary)
    {
      if (valuePrimary == null) throw new ArgumentNullException("valuePrimary");

      var result = new SetSmartResult();
      try
      {
        ISettingsStorageMountPoint[] layers;
        ISettingsStorageMountPoint writableLayer;
        // Fetches both together: layers is the ordered mount list, and writableLayer is the mount
        // from which writing may start.
        myMountsInfo.GetDataSync(out layers, out writableLayer);

        // The last component is the slot that is temporarily swapped to componentSecondary to
        // address the secondary value. It is restored after each use.
        var indexOfSlotToBeMerged = keyPathComponentsWithEmptySlot.Components.Count - 1;
        var componentOrig = keyPathComponentsWithEmptySlot.Components[indexOfSlotToBeMerged];

        var isIgnoreReadonlyFlag = (flags & SetFlags.IgnoreReadonlyFlag) != 0;
        var isNullOk = (flags & SetFlags.IsNullValueOk) != 0;
        var isSecondaryNullValueOk = (flags & SetFlags.IsSecondaryNullValueOk) != 0;
        // While shouldErase is true, the value still has to be written at the next writable layer.
        // When null is acceptable it starts false, so writable layers with nothing conflicting
        // beneath them are cleared instead.
        var shouldErase = !isNullOk;

        // Layers after writableLayer in the array are visited first and treated as readonly; from
        // writableLayer down to index 0, IsMountWritable decides. With no writableLayer, every
        // layer is judged by IsMountWritable.
        var skipLower = (writableLayer == null);
        // A reverse walk: index 0 wins reads, so lower indices are handled last and can override
        // or clear what later layers hold.
        for (var i = layers.Length; --i >= 0;)
        {
          try
          {
            var mount = layers[i];
            if (ReferenceEquals(mount, writableLayer))
              skipLower = true;

            var isMountWritable = skipLower && IsMountWritable(mount, isIgnoreReadonlyFlag);

            object existingValue = null;
            try
            {
              // A failed read is reported but leaves existingValue null, so the layer is then
              // treated as holding nothing.
              existingValue = mount.MountGetRaw(keyPathComponentsWithEmptySlot, transaction, myLogger);
            }
            catch (Exception ex)
            {
              myLogger.LogOrThrowException(ex, new AlgorithmExorigin());
            }

            if (isMountWritable)
            {
              {
                // For example, with layers [A writable, B readonly holding 5] and 7 to set: B sets
                // shouldErase because 5 differs, then A gets 7 written, and reads return A's 7.
                if (shouldErase)
                {
                  // Cleared first, so later writable layers (lower indices) have their copies
                  // erased, unless a readonly layer in between holds a different value and sets it
                  // again.
                  shouldErase = false;

                  var isSuccessful = SettingsStorageHelpers.ValueEquals(existingValue, valuePrimary);
                  // The value only counts as present if the secondary slot matches too. A null
                  // secondary counts as a match when IsSecondaryNullValueOk is set.
                  if (isSuccessful && valueSecondary != null)
                  {
                    keyPathComponentsWithEmptySlot.Components[indexOfSlotToBeMerged] = componentSecondary;
                    object existingValue2;
                    try
                    {
                      existingValue2 = mount.MountGetRaw(keyPathComponentsWithEmptySlot, transaction, myLogger);
                    }
                    finally
                    {
                      // Restored in finally, so a throwing mount never leaves the caller's key
                      // pointing at the secondary component.
                      keyPathComponentsWithEmptySlot.Components[indexOfSlotToBeMerged] = componentOrig;
                    }
                    isSuccessful &= (existingValue2 == null && isSecondaryNullValueOk) || SettingsStorageHelpers.ValueEquals(existingValue2, valueSecondary);
                  }

                  if (!isSuccessful)
                  {
                    // Writes only when something differs; an equal value leaves the mount
                    // untouched.
                    mount.MountSetRaw(keyPathComponentsWithEmptySlot, valuePrimary, transaction, myLogger);
                    if (valueSecondary != null)
                    {
                      keyPathComponentsWithEmptySlot.Components[indexOfSlotToBeMerged] = componentSecondary;
                      try
                      {
                        // With IsSecondaryNullValueOk, the secondary slot is cleared rather than
                        // written, which the check above accepts as a match.
                        mount.MountSetRaw(keyPathComponentsWithEmptySlot, isSecondaryNullValueOk ? null : valueSecondary, transaction, myLogger);
                      }
                      finally
                      {
                        keyPathComponentsWithEmptySlot.Components[indexOfSlotToBeMerged] = componentOrig;
                      }
                    }
                  }
                }
                else
                {
                  // A later layer already supplies the value, so any copy here is removed to let
                  // that one show through.
                  if (existingValue != null)
                    mount.MountSetRaw(keyPathComponentsWithEmptySlot, null, transaction, myLogger);
                }
              }
            }
            else
            {
              // Readonly layers are never written. A value they hold decides whether the next
              // writable layer must write (the value differs) or may stay empty (it matches).
              // Layers without a value leave shouldErase as it was.
              if (existingValue != null)
              {
                var isSuccessful = SettingsStorageHelpers.ValueEquals(existingValue, valuePrimary);
                if (isSuccessful && valueSecondary != null)
                {
                  keyPathComponentsWithEmptySlot.Components[indexOfSlotToBeMerged] = componentSecondary;
                  object existingValue2;
                  try
                  {
                    existingValue2 = mount.MountGetRaw(keyPathComponentsWithEmptySlot, transaction, myLogger);
                  }
                  finally
                  {
                    keyPathComponentsWithEmptySlot.Components[indexOfSlotToBeMerged] = componentOrig;
                  }
                  isSuccessful &= (existingValue2 == null && isSecondaryNullValueOk) || SettingsStorageHelpers.ValueEquals(existingValue2, valueSecondary);
                }

                if (isSuccessful)
                  shouldErase = false;
                else
                  shouldErase = true;
              }
            }
          }
          catch (Exception ex)
          {
            // A failure in one layer is reported and, if the logger does not rethrow, the walk
            // continues with the next lower index.
            myLogger.LogOrThrowException(ex, new AlgorithmExorigin());
          }
        }
      }
      catch (Exception sss)
      {
        myLogger.LogOrThrowException(sss, new AlgorithmExorigin());
      }

      // result is returned as constructed; nothing in this method fills it.
      return result;
    }

    /// <summary>
    /// IsWritable wins even when IsDefaultValues is also set. Otherwise a default-values mount is
    /// never writable, and any other mount is writable only when the readonly flag is ignored.
    /// </summary>
    public static bool IsMountWritable([NotNull] ISettingsStorageMountPoint mount, bool isIgnoringReadonlyFlag)
    {
      if (mount == null) throw new ArgumentNullException("mount");
      var layerF = mount.Flags;
      if ((layerF & MountPointFlags.IsWritable) != 0) return true;
      if ((layerF & MountPointFlags.IsDefaultValues) != 0) return false;
      return isIgnoringReadonlyFlag;
    }

    #endregion

    #region EnumKeys

    [NotNull, Obsolete("Use EnumRaw", false)]
    public ICollection<string> EnumKeysObsolete([NotNull] string keyPrefix, [CanBeNull] ISettingsStorageTransactionContext transaction)
    {
      // Keys from all mounts are merged into a hash set, so a key present in several mounts
      // appears once. A failing mount contributes no keys.
      var mounts = myMountsInfo.Mounts;
      return new JetHashSet<string>(
        mounts.SelectMany(delegate(ISettingsStorageMountPoint mountpoint)
        {
          try
          {
            return mountpoint.MountEnumKeysObsolete(keyPrefix, transaction);
          }
          catch (Exception ex)
          {
            myLogger.LogOrThrowException(ex, new AlgorithmExorigin());
            return JetBrains.Util.EmptyList<string>.InstanceList;
          }
        }), null);
    }

    #endregion

    [Obsolete("Use EnumRaw", false)]
    public void CopyToObsolete(
      [NotNull] ISettingsStorageMountPoint mountTarget,
      [CanBeNull] ISettingsStorageTransactionContext transactionThis, [CanBeNull] ISettingsStorageTransactionContext transactionTarget,
      [NotNull] ILogger logger, string sRootKey = null)
    {
      if (mountTarget == null) throw new ArgumentNullException("mountTarget");
      if (logger == null) throw new ArgumentNullException("logger");
      // A null root enumerates from the empty prefix. Each key's effective value (from the first
      // mount that has it) is copied, and keys that resolve to null are skipped.
      foreach (var key in EnumKeysObsolete(sRootKey ?? string.Empty, transactionThis))
      {
        try
        {
          var value = GetObsolete(key, transactionThis);
          if (value != null)
          {
            mountTarget.MountSetObsolete(key, value, transactionTarget);
          }
        }
        catch (Exception ex)
        {
          // A failing key is reported to this object's logger, not the one passed in, and the copy
          // moves on to the next key.
          myLogger.LogOrThrowException(ex, new AlgorithmExorigin());
        }
      }
    }

    public string Name
    {
      get { return myName; }
    }

    public override string ToString()
    {
      // N0 formats the count as a grouped integer; for example, 1200 mounts print as "1,200" under
      // an English culture.
      return string.Format("SettingsStorageOnMountPoints({0}, {1:N0} Mounts)",
        StringUtil.QuoteIfNeeded(myName),
        myMountsInfo.Mounts.Length);
    }

    #region other settings accessors

    /// <summary>
    /// Unlike reads, this visits every mount, and each writable one has all keys under the prefix
    /// set to null.
    /// </summary>
    public void EraseObsolete([NotNull] string key, bool isIgnoringReadonlyFlag, [CanBeNull] ISettingsStorageTransactionContext transaction)
    {
      if (key == null) throw new ArgumentNullException("key");
      var mounts = myMountsInfo.Mounts;
      foreach (var mount in mounts)
      {
        try
        {
          if (IsMountWritable(mount, isIgnoringReadonlyFlag))
            foreach (var possibleKey in mount.MountEnumKeysObsolete(key, transaction))
            {
              mount.MountSetObsolete(possibleKey, null, transaction);
            }
        }
        catch (Exception ex)
        {
          myLogger.LogOrThrowException(ex, new AlgorithmExorigin());
        }
      }
    }

    /// <summary>
    /// Every writable mount erases, not just the first, so afterwards no writable layer shadows
    /// readonly values for the key.
    /// </summary>
    [CanBeNull]
    public void EraseRaw(KeyPathComponents keyPathComponentsWithEmptySlot, bool isIgnoringReadonlyFlag, [CanBeNull] ISettingsStorageTransactionContext transaction)
    {
      var mounts = myMountsInfo.Mounts;
      foreach (var mount in mounts)
      {
        try
        {
          if (IsMountWritable(mount, isIgnoringReadonlyFlag))
            mount.MountEraseRaw(keyPathComponentsWithEmptySlot, transaction, myLogger);
        }
        catch (Exception ex)
        {
          myLogger.LogOrThrowException(ex, new AlgorithmExorigin());
        }
      }
    }

    /// <summary>
    /// Wraps the exact key behind a default leading component, the same shape Get, Set and Enum
    /// build before calling the raw methods.
    /// </summary>
    [CanBeNull]
    public void EraseSlow(KeyPathComponents keyPathComponentsExact, bool isIgnoringReadonlyFlag, [CanBeNull] ISettingsStorageTransactionContext transaction)
    {
      EraseRaw(
        new KeyPathComponents(
          new ListWithPrefix<KeyPathComponent>(
            default(KeyPathComponent),
            keyPathComponentsExact.Components)),
        isIgnoringReadonlyFlag,
        transaction);
    }

    #endregion

    #endregion

    /// <summary>
    /// Bit flags combined with OR. SetSmartRaw tests IgnoreReadonlyFlag, IsNullValueOk and
    /// IsSecondaryNullValueOk.
    /// </summary>
    [Flags]
    public enum SetFlags
    {
      IgnoreReadonlyFlag = 1,
      IsNullValueOk = 2,
      IsSecondaryNullValueOk = 4,
      Soft = 8,
      ExceptionAlrightResetsOnSetSmartRawCoveracyAllowed = 16
    }

    /// <summary>
    /// Result of GetExObsolete and GetExRaw: the value found, the mount it came from, and that
    /// mount's index in the Mounts array.
    /// </summary>
    public struct ValueFromMount
    {
      public object Value;
      public ISettingsStorageMountPoint Mount;
      public int Layer;
    }

    /// <summary>
    /// The kinds of per-layer outcome that AddWriteData can record.
    /// </summary>
    public enum SmartWriteAction
    {
      PassedReadonlyOk,
      PassedReadonlyConflicting,
      ValueAlreadyWritten,
      WroteValue,
      ErasedValue
    }

    /// <summary>
    /// Both methods have empty bodies and a Conditional attribute, so calls to them are compiled
    /// only when that symbol is defined.
    /// </summary>
    public struct SetSmartResult
    {
      [Conditional("Never_712C803FF44B4952B66809847B3C5ED0")]
      public void AddWriteData([NotNull] ISettingsStorageMountPoint mount, int layerIndex, SmartWriteAction action)
      {
      }

      [Conditional("Never_712C803FF44B4952B66809847B3C5ED0")]
      public void SetResult(bool isSuccessful, int nLayerLastSeenValueIn, ISettingsStorageMountPoint settingsStorageMountPoint)
      {
      }
    }
#pragma warning disable 169
    /// <summary>
    /// Has the same methods as SetSmartResult, but with fields behind them: AddWriteData appends to
    /// WrittenTo and SetResult stores the outcome.
    /// </summary>
    public struct SetSmartResult_ReplacedWithDummy
    {
      public bool IsSuccessful;
      public ISettingsStorageMountPoint EffectiveReadMountPoint;
      public int EffectiveReadLayerIndex;
      public FrugalLocalList<WriteData> WrittenTo;

      public void AddWriteData([NotNull] ISettingsStorageMountPoint mount, int layerIndex, SmartWriteAction action)
      {
        WrittenTo.Add(new WriteData(mount, layerIndex, action));
      }

      public void SetResult(bool isSuccessful, int nEffectiveReadLayerIndex, [CanBeNull] ISettingsStorageMountPoint mountEffectiveRead)
      {
        IsSuccessful = isSuccessful;
        EffectiveReadLayerIndex = nEffectiveReadLayerIndex;
        EffectiveReadMountPoint = mountEffectiveRead;
      }

      public struct WriteData
      {
        public ISettingsStorageMountPoint MountPoint;
        public SmartWriteAction Action;
        public int LayerIndex;

        /// <summary>
        /// mount is required; the layer index and action are stored as given.
        /// </summary>
        public WriteData([NotNull] ISettingsStorageMountPoint mount, int layerIndex, SmartWriteAction action)
        {
          if (mount == null)
            throw new ArgumentNullException("mount");
          MountPoint = mount;
          Action = action;
          LayerIndex = layerIndex;
        }
      }
    }
#pragma warning restore 169

    #region ISettingsStorage

    /// <summary>
    /// Subscribes to every mount's storage for the same lifetime. Each change is re-wrapped and
    /// forwarded to FOnChange.
    /// </summary>
    void ISettingsStorage.AdviseChange(Lifetime lifetime, Action<SettingsStorageChangeArgs> FOnChange, ISettingsStorageTransactionContext transaction)
    {
      var mounts = myMountsInfo.Mounts;
      mounts.ForEach(mount =>
      {
        try
        {
          mount.Storage.AdviseChange(lifetime, args =>
          {
            // Keys are first copied into ListWithoutPrefix views. If that fails, the change is
            // logged and FOnChange is not called for it.
            FrugalLocalList<KeyPathComponents> changed = default(FrugalLocalList<KeyPathComponents>);
            try
            {
              for (var i = 0; i < args.Keys.Count; i++)
                changed.Add(new KeyPathComponents(new ListWithoutPrefix<KeyPathComponent>(args.Keys[i].Components)));
            }
            catch (Exception ex)
            {
              myLogger.LogAlgorithmError(ex);
              return;
            }

            try
            {
              FOnChange(new SettingsStorageChangeArgs(changed));
            }
            catch (Exception ex)
            {
              // Exceptions from the subscriber are logged as foreign and do not propagate back
              // into the mount storage.
              myLogger.LogForeignException(ex);
            }
          }, transaction);
        }
        catch (Exception ex)
        {
          // A mount whose subscription throws is logged and skipped; the other mounts are still
          // advised.
          myLogger.LogAlgorithmError(ex);
        }
      });
    }

    ISettingsStorageTransactionData ISettingsStorage.AttachToTransaction(Lifetime lifetime, ISettingsStorageTransactionContext transactionToAttach, ISettingsStorageTransactionContext transactionOuter)
    {
      var mounts = myMountsInfo.Mounts;
      // When there is an outer transaction, each mount's storage is attached to it directly.
      if (transactionOuter != null)
        transactionOuter.AttachStorages(mounts.Select(mount => mount.Storage));
      return new DummySettingsStorageTransactionData(this);
    }

    /// <summary>
    /// Transaction data whose Commit and Revert do nothing. It only reports its owner as Storage.
    /// </summary>
    private sealed class DummySettingsStorageTransactionData : ISettingsStorageTransactionData
    {
      [NotNull] private readonly ISettingsStorage myOwner;

      public DummySettingsStorageTransactionData([NotNull] ISettingsStorage owner)
      {
        if (owner == null) throw new ArgumentNullException("owner");
        myOwner = owner;
      }

      #region Implementation of ISettingsStorageTransactionData

      ISettingsStorage ISettingsStorageTransactionData.Storage
      {
        get { return myOwner; }
      }

      void ISettingsStorageTransactionData.Commit()
      {
      }

      void ISettingsStorageTransactionData.Revert()
      {
      }

      #endregion
    }

    void ISettingsStorage.EraseSubtree(KeyPathComponents root, ISettingsStorageTransactionContext transaction)
    {
      // Readonly flags are respected here, so only mounts with IsWritable erase the subtree.
      EraseSlow(root, isIgnoringReadonlyFlag: false, transaction: transaction);
    }

    object ISettingsStorage.Get(KeyPathComponents key, ISettingsStorageTransactionContext transaction)
    {
      // A default KeyPathComponents has null Components, which is rejected here.
      if (key.Components == null) throw new ArgumentNullException("key");
      // Adds a default leading component to form the key shape GetRaw takes.
      return GetRaw(
        new KeyPathComponents(
          new ListWithPrefix<KeyPathComponent>(
            default(KeyPathComponent),
            key.Components)),
        transaction);
    }

    void ISettingsStorage.Set(KeyPathComponents key, object value, ISettingsStorageTransactionContext transaction)
    {
      if (key.Components == null) throw new ArgumentNullException("key");
      // Plain Set respects readonly flags: with isIgnoreReadonlyFlag false, the first IsWritable
      // mount receives the value.
      SetRaw(
        new KeyPathComponents(
          new ListWithPrefix<KeyPathComponent>(
            default(KeyPathComponent),
            key.Components)),
        value,
        false,
        transaction);
    }

    #endregion

    #region EnumRaw

    [CanBeNull]
    public void EnumRaw(KeyPathComponents keyPathComponentsWithEmptySlot, int nTakeChildLevelOnly, [NotNull] Action<KeyPathComponents, object> FCallback,
      [CanBeNull] ISettingsStorageTransactionContext transaction)
    {
      // A null component list is reported as an assertion and replaced by an empty one, so
      // enumeration can still run.
      if (keyPathComponentsWithEmptySlot.Components == null)
      {
        myLogger.LogAssertion(new InvalidOperationException("Components must not be NULL."));
        keyPathComponentsWithEmptySlot.Components = new List<KeyPathComponent>();
      }

      // Mounts may append components to the shared list while enumerating. This count is the
      // length to trim back to.
      var countbefore = keyPathComponentsWithEmptySlot.Components.Count;
      try
      {
        var mounts = myMountsInfo.Mounts;
        foreach (var mount in mounts)
        {
          try
          {
            mount.MountEnumRaw(keyPathComponentsWithEmptySlot, nTakeChildLevelOnly, FCallback, transaction, myLogger);
          }
          catch (Exception ex)
          {
            myLogger.LogAlgorithmError(ex);
          }
          try
          {
            // For example, if countbefore is 3 and a mount leaves 5 entries, the last two are
            // removed before the next mount starts, so each mount sees the caller's key.
            while (keyPathComponentsWithEmptySlot.Components.Count > countbefore)
              keyPathComponentsWithEmptySlot.Components.RemoveAt(keyPathComponentsWithEmptySlot.Components.Count - 1);
          }
          catch (Exception ex)
          {
            myLogger.LogAlgorithmError(ex);
          }
        }
      }
      catch (Exception ex)
      {
        myLogger.LogAlgorithmError(ex);
      }
    }

    void ISettingsStorage.Enum(KeyPathComponents root, int nTakeChildLevelOnly, Action<KeyPathComponents, object> FCallback, ISettingsStorageTransactionContext transaction)
    {
      if (root.Components == null)
      {
        myLogger.LogAssertion(new InvalidOperationException("Components must not be NULL."));
        root.Components = new List<KeyPathComponent>();
      }

      try
      {
        // Built as [default, root components...]. The extra capacity of ten leaves room for
        // components appended during enumeration.
        var contextNotInKey = new List<KeyPathComponent>(root.Components.Count + 10) { default(KeyPathComponent) };
        contextNotInKey.AddRange(root.Components);
        // One wrapper is reused for every callback and its body is reset each time, so FCallback
        // must not keep the KeyPathComponents it receives beyond the call.
        var componentsWithoutMountPath = new ListWithoutPrefix<KeyPathComponent>(new List<KeyPathComponent> { default(KeyPathComponent) });
        var fCallback = new Action<KeyPathComponents, object>((keyMounted, value) =>
        {
          componentsWithoutMountPath.SetBody(keyMounted.Components);
          FCallback(new KeyPathComponents { Components = componentsWithoutMountPath }, value);
        });
        // EnumRaw trims the list after each mount, so contextNotInKey returns to its starting
        // length.
        EnumRaw(new KeyPathComponents(contextNotInKey), nTakeChildLevelOnly, fCallback, transaction);
      }
      catch (Exception ex)
      {
        myLogger.LogAlgorithmError(ex);
      }
    }

    #endregion
  }
}
