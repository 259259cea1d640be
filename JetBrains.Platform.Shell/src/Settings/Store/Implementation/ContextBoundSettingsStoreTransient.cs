/*
 * Binds a settings store to an ordered set of storage mount points and reads and writes typed
 * settings entries through a layered storage built over those mounts.
 * ContextBoundMountsInfoTransient resolves the mounts from a context range. The narrow context
 * gives the ordered mount list, and the wide context picks the first writable mount, which must
 * also be in the narrow list. Each operation builds a key path in a per-thread reused buffer
 * between BeginUse and EndUse, appends a metadata component for a value, an indexed value, a
 * removal mark or a key-defined flag, and then calls the layered storage. Indexed data is
 * enumerated per mount and merged by layer order, and most failures past argument checks are
 * logged and turned into defaults, null or empty results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Storage;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Store.Implementation
{
  /// <summary>
  /// Implements IContextBoundSettingsStore over the mounts held by an IContextBoundMountsInfo.
  /// Every public operation first asserts that the limiting lifetime is still alive. Every storage
  /// call goes through the one SettingsStorageOnMountPoints built in the constructor and passes the
  /// optional transaction along.
  /// </summary>
  public class ContextBoundSettingsStoreTransient : IContextBoundSettingsStore
  {
    #region Referenced (& Event-Subscribed) Instances: Interpretation Information

    /// <summary>
    /// Information about the mount points a context-bound store works on.
    /// </summary>
    public interface IContextBoundMountsInfo
    {
      [NotNull]
      ISettingsStorageMountPoint[] Mounts { get; }

      /// <summary>
      /// May be NULL, for various reasons. The latter include e.g. that all the mounts are readonly.
      /// </summary>
      [CanBeNull]
      ISettingsStorageMountPoint LastWideMount { get; }

      /// <summary>
      /// Hands out the mount list and the last wide mount together in one call.
      /// </summary>
      void GetDataSync (out ISettingsStorageMountPoint[] mounts, out ISettingsStorageMountPoint mountLastWide);

    } // ContextBoundSettingsStoreTransient.IContextBoundMountsInfo

    /// <summary>
    /// Immutable holder of a mount array and an optional last wide mount. It is built directly from
    /// known mounts or through FromContextRange from a context range.
    /// </summary>
    public class ContextBoundMountsInfoTransient : IContextBoundMountsInfo
    {
      /// <summary>
      /// Ordered mounts that make up the layers. Layer index N in the enumeration methods is
      /// position N in this array.
      /// </summary>
      private readonly ISettingsStorageMountPoint[]
        myMounts;

      /// <summary>
      /// May be null. When FromContextRangeCore has kept it, it is also one of myMounts.
      /// </summary>
      private readonly ISettingsStorageMountPoint myLastWideMount;

      /// <summary>
      /// Materializes the sequence with ToArray, so a lazy enumeration is evaluated exactly once
      /// here. A null sequence throws from ToArray before the null check of the main constructor is
      /// reached.
      /// </summary>
      public ContextBoundMountsInfoTransient (
        [NotNull] IEnumerable<ISettingsStorageMountPoint> mounts,
        [CanBeNull] ISettingsStorageMountPoint lastWideMount = null)
             : this(mounts.ToArray(), lastWideMount)
      { }

      /// <summary>
      /// Convenience overload for a fixed list of mounts with no last wide mount.
      /// </summary>
      public ContextBoundMountsInfoTransient ([NotNull] params ISettingsStorageMountPoint[] mounts)
        : this(mounts, null)
      { }

      public ContextBoundMountsInfoTransient (
        [NotNull]                   ISettingsStorageMountPoint[] mounts,
        [CanBeNull]                 ISettingsStorageMountPoint lastWideMount)
      {
        if (mounts == null)
          throw new ArgumentNullException("mounts");
        // The array is stored as passed, not copied, so later changes made by the caller to its
        // elements show through Mounts.
        myMounts = (mounts);
        myLastWideMount = (lastWideMount);
      }

      [NotNull]
      ISettingsStorageMountPoint[] IContextBoundMountsInfo.Mounts
      {
        get
        {
          return myMounts;
        }
      }

      [CanBeNull]
      ISettingsStorageMountPoint IContextBoundMountsInfo.LastWideMount
      {
        get
        {
          return myLastWideMount;
        }
      }

      void IContextBoundMountsInfo.GetDataSync (out ISettingsStorageMountPoint[] mounts, out ISettingsStorageMountPoint mountLastWide)
      {
        mounts = myMounts;
        mountLastWide = myLastWideMount;
      }

      /// <summary>
      /// Public entry that validates its arguments and resolves the mounts with
      /// FromContextRangeCore. It passes false for isEmptyNarrowContextAllowed, so an empty narrow
      /// context is reported as an assertion.
      /// </summary>
      [NotNull]
      public static ContextBoundSettingsStoreTransient.ContextBoundMountsInfoTransient FromContextRange (
        [NotNull]          ContextRange contextRange,
        [NotNull]          ISettingsStore store,
        BindToContextFlags flags,
        [NotNull]          ILogger logger)
      {
        if (store == null)
          throw new ArgumentNullException("store");
        if (logger == null)
          throw new ArgumentNullException("logger");
        if (contextRange == null)
          throw new ArgumentNullException("contextRange");

        ISettingsStorageMountPoint[] mounts;
        ISettingsStorageMountPoint lastWideMount;

        FromContextRangeCore (
          contextRange,
          store,
          flags,
          false,
          logger,
          out mounts,
          out lastWideMount);
        return new ContextBoundMountsInfoTransient(mounts, lastWideMount);
      } // static ContextBoundMountsInfoTransient.FromContextRange

      /// <summary>
      /// Resolves the narrow and wide contexts inside a temporary lifetime, which ends when
      /// Lifetimes.Using returns. It then produces the ordered narrow mount list and the first
      /// writable wide mount. The results go into locals first and reach the out parameters only
      /// after the lambda has run.
      /// </summary>
      internal static void FromContextRangeCore (
        [NotNull]                   ContextRange contextRange,
        [NotNull]                   ISettingsStore store,
        BindToContextFlags flags, // Only 'IgnoreReadonlyFlag' is checked.
        bool isEmptyNarrowContextAllowed,
        [NotNull]                   ILogger logger,
        [NotNull]       out ISettingsStorageMountPoint[] mountlist,
        [CanBeNull]     out ISettingsStorageMountPoint mountLastWide)
      {
        if (store == null)
          throw new ArgumentNullException("store");
        if (logger == null)
          throw new ArgumentNullException("logger");
        if (contextRange == null)
          throw new ArgumentNullException("contextRange");

        // Starts as an empty array so the out value is never null, even if the narrow context
        // yields nothing.
        var     mountlistLocal = new ISettingsStorageMountPoint[0];
        ISettingsStorageMountPoint
                mountLastWideLocal = null;

        Lifetimes.Using (
          (lifetime) =>
            {
              // The narrow context function is required. Unlike the wide one, it is neither
              // null-checked nor guarded by try/catch here.
              var mountsEnum = store.GetOrderedMountPointsInContext(contextRange.FGetNarrowContext.Invoke(lifetime, store.DataContexts));

              mountlistLocal = mountsEnum.ToArray();

              IEnumerable<ISettingsStorageMountPoint> mountsWideEnum;

              try
              {
                // No wide context function means there is no last wide mount. When it is the same
                // delegate as the narrow one, the narrow enumeration is reused instead of
                // resolving the context a second time.
                if (contextRange.FGetWideContext == null)
                  mountsWideEnum = null;
                else if (contextRange.FGetWideContext == contextRange.FGetNarrowContext)
                  mountsWideEnum = mountsEnum;
                else
                  mountsWideEnum = store.GetOrderedMountPointsInContext(contextRange.FGetWideContext.Invoke(lifetime, store.DataContexts));
              }
              catch (Exception eX)
              {
                // A failure while resolving the wide context is logged and leaves the store
                // without a last wide mount, rather than failing the whole binding.
                logger.LogAlgorithmError(eX);
                mountsWideEnum = null;
              }

              // Only the IgnoreReadonlyFlag bit of the flags is read. When it is set, read-only
              // mounts may still count as writable in the search below.
              var isIgnoringReadonly = ! ((flags & BindToContextFlags.IgnoreReadonlyFlag) == 0);
              // Picks the first mount in the wide enumeration's order that
              // SettingsStorageOnMountPoints.IsMountWritable accepts. If none qualifies,
              // FirstOrDefault yields null.
              mountLastWideLocal = (mountsWideEnum == null) ? null
                : mountsWideEnum.FirstOrDefault(
                    (ISettingsStorageMountPoint mount) =>
                      SettingsStorageOnMountPoints.IsMountWritable(
                        mount,
                        isIgnoringReadonly));

              // An empty narrow list is reported unless the caller allowed it. In that case the
              // last wide mount is left unchecked, since there is no list to check it against.
              if (mountlistLocal.IsEmpty())
              {
                if (! isEmptyNarrowContextAllowed)
                  logger.LogAssertion(new InvalidOperationException("There are no mounting points available in the narrow context."));
              }
              else if (mountLastWideLocal != null)
              {
                // The last wide mount must be one of the narrow mounts. Otherwise the mismatch is
                // reported and the mount is dropped. For example, if the wide context resolves to
                // mount W and the narrow list is [A, B], W is discarded and mountLastWide becomes
                // null.
                if (! mountlistLocal.Contains(mountLastWideLocal))
                {
                  var ex = new InvalidOperationException("The narrow context does not include some of the mounts of the wide context.");
                  logger.LogAssertion(ex);
                  mountLastWideLocal = null;
                }
              }
            }
          ); // Lifetimes.Using

        mountlist = mountlistLocal;
        mountLastWide = mountLastWideLocal;
      } // static ContextBoundMountsInfoTransient.FromContextRangeCore

    } // ContextBoundMountsInfoTransient
    #endregion

    #region Referenced Instances: General
    /// <summary>
    /// Flag bits ORed into every write. Its IgnoreReadonlyFlag bit comes from the constructor's
    /// flags and can be changed later through IsIgnoringReadonlyFlag.
    /// </summary>
    private SettingsStorageOnMountPoints.SetFlags
      myIsIgnoringReadonlyFlag;
    #endregion

    #region Referenced Instances: Basic
    /// <summary>
    /// Each public operation calls AssertIsAlive on this lifetime before touching storage. It is
    /// only checked here and is not used to bind any subscriptions.
    /// </summary>
    private readonly Lifetime
      myLifetimeLimitOnly;

    protected readonly ISettingsStore
      myStore;

    /// <summary>
    /// Source of the mount order used by the layered storage and by the per-mount enumerations in
    /// EnumIndexedValues and EnumIndexedKey.
    /// </summary>
    private readonly IContextBoundMountsInfo
      myMountsInfo;

    /// <summary>
    /// An object to store translations of entry locations into storage entry key identifier paths.
    /// </summary>
    [NotNull]
    protected static KeyPathComponentsCached KeyPathComponentsCache
      {
        // Lazily creates the instance for the current thread. Because the backing field is
        // ThreadStatic, each thread gets its own cache and none are shared across threads.
        get
        {
          return (myKeyPathComponentsCache ?? (myKeyPathComponentsCache = new KeyPathComponentsCached()));
        }
      }

    /// <summary>
    /// Lends a KeyPathComponents buffer for the duration of one operation and counts nesting depth.
    /// Callers must pair every BeginUse with an EndUse in a finally block, as all operations in
    /// this class do.
    /// </summary>
    protected class KeyPathComponentsCached
      // This class is mutable, hence, it is reasonably used as a per-thread singleton only.
      {
        #region Instance Configuration
        /// <summary>
        /// Initial list capacity for the fresh buffers handed to nested users. The outermost user
        /// gets the shared reused buffer instead.
        /// </summary>
        public static readonly Int32
          CachedKeyPathComponentsCount = 256;
        #endregion

        #region Runtime Data
        // Reused instance, cleared at the outermost begin and end of use.
        private readonly KeyPathComponents
          myKeyPathComponents = new KeyPathComponents () { Components = new List<KeyPathComponent> () };

        /// <summary>
        /// Current nesting depth: 0 when idle, 1 for the outermost user, and higher for recursive
        /// use.
        /// </summary>
        public Int32
          myIsInUse;

        /// <summary>
        /// Marks a begin-use point and retrieves an instance of <see cref="KeyPathComponents"/> to use.
        /// </summary>
        public KeyPathComponents BeginUse ([NotNull] ISettingsChangeDispatch changedispatch, [NotNull] ILogger logger)
        {
          // Recursive use is reported but still allowed, so the depth keeps counting and the
          // nested caller is served anyway.
          if (myIsInUse != 0)
            logger.LogAssertion(new InvalidOperationException("Attempted recursive use of the key path components cache."));
          ++myIsInUse;
          // Only the outermost begin suppresses thread change dispatch and clears the shared
          // buffer. Nested begins leave both untouched.
          if (myIsInUse == 1)
          {
            changedispatch.SuppressThreadDispatch();
            myKeyPathComponents.Components.Clear ();
          }

          // At depth 1 the shared buffer is returned. Deeper callers get a new list with capacity
          // 256, so they cannot overwrite the path the outer caller is still building. For
          // example, a nested call at depth 2 gets its own empty list.
          return (0 == (myIsInUse - 1))
                   ? myKeyPathComponents
                   : new KeyPathComponents() { Components = new List<KeyPathComponent>(CachedKeyPathComponentsCount) };
        } // KeyPathComponentsCache.BeginUse

        /// <summary> See more at <see cref="BeginUse"/>. </summary>
        public void EndUse ([NotNull] ISettingsChangeDispatch changedispatch, [NotNull] ILogger logger)
        {
          // An unmatched EndUse is reported and ignored, so the counter never goes negative.
          if (myIsInUse == 0)
          {
            logger.LogAssertion(new InvalidOperationException("Not actually in use when calling EndUse."));
            return;
          }
          --myIsInUse;
          // Dispatch resumes and the shared buffer is emptied only when the outermost user ends,
          // which mirrors the depth check in BeginUse.
          if (myIsInUse == 0)
          {
            changedispatch.ResumeThreadDispatch();
            myKeyPathComponents.Components.Clear();
          }
        } // KeyPathComponentsCache.EndUse
        #endregion
      } // class KeyPathComponentsCached

    #region Shared (Thread Level) Runtime Data: ..
    /// <summary>
    /// Per-thread backing field for KeyPathComponentsCache. It stays null until the first access on
    /// a thread.
    /// </summary>
    [CanBeNull]
    [ThreadStatic]
    private static KeyPathComponentsCached
      myKeyPathComponentsCache;
    #endregion
    #endregion

    #region Constructors, static and instance, respectively
    /// <summary>
    /// Takes ownership of nothing; it only stores references. The layered storage is created last,
    /// over the same mounts info that InvolvedMountPoints exposes.
    /// </summary>
    public ContextBoundSettingsStoreTransient (
      [NotNull] Lifetime lifetimeLimitOnly,
      [NotNull] ISettingsStore store,
      [NotNull] IContextBoundMountsInfo mountsinfo,
      BindToContextFlags flags,
      [CanBeNull] ISettingsStorageTransactionContext transaction,
      [NotNull] ISettingsChangeDispatch changedispatch,
      [NotNull] ILogger logger)
    {
      if (lifetimeLimitOnly == null)
        throw new ArgumentNullException("lifetimeLimitOnly");
      if (store == null)
        throw new ArgumentNullException("store");
      if (mountsinfo == null)
        throw new ArgumentNullException("mountsinfo");
      if (changedispatch == null)
        throw new ArgumentNullException("changedispatch");
      if (logger == null)
        throw new ArgumentNullException("logger");

      myLifetimeLimitOnly = lifetimeLimitOnly;
      myStore = store;
      myMountsInfo = mountsinfo;
      myTransaction = transaction;
      myChangeDispatch = changedispatch;
      myLogger = logger;

      // Maps the bind flag onto the storage set flag. Without IgnoreReadonlyFlag the starting
      // flags are zero.
      myIsIgnoringReadonlyFlag = (((flags & BindToContextFlags.IgnoreReadonlyFlag) == 0) ? 0
          : SettingsStorageOnMountPoints.SetFlags.IgnoreReadonlyFlag);


      // Both method-group delegates are created once here, so every FillKeyPathComponents call
      // reuses the same delegate instances.
      myFCreateIndexedKey_DefineKey = CreateIndexedKey_DefineKey;
      myFFillKeyPathComponentsAndCheckIsDefined_CheckKey = FillKeyPathComponentsAndCheckIsDefined_CheckKey;


      myStorageLayered = new SettingsStorageOnMountPoints("ContextBoundSettingsStoreTransient.StorageLayered", mountsinfo, logger);
    }
    #endregion


    #region Properties
    /// <summary>
    /// Exposes the same array held by the mounts info.
    /// </summary>
    IEnumerable<ISettingsStorageMountPoint> IContextBoundSettingsStore.InvolvedMountPoints
    {
      get
      {
        return myMountsInfo.Mounts;
      }
    }

    bool IContextBoundSettingsStore.IsIgnoringReadonlyFlag
    {
      get
      {
        return ! ((myIsIgnoringReadonlyFlag & SettingsStorageOnMountPoints.SetFlags.IgnoreReadonlyFlag) == 0);
      }
      set
      {
        // Clears the IgnoreReadonlyFlag bit and then sets it from the value, keeping any other
        // bits in the field unchanged.
        myIsIgnoringReadonlyFlag = ((myIsIgnoringReadonlyFlag & ~SettingsStorageOnMountPoints.SetFlags.IgnoreReadonlyFlag)
                                       | (value ? SettingsStorageOnMountPoints.SetFlags.IgnoreReadonlyFlag : 0));
      }
    }

    ISettingsStore IContextBoundSettingsStore.SettingsStore
    {
      get
      {
        return myStore;
      }
    }

    ISettingsSchema IContextBoundSettingsStore.Schema
    {
      get
      {
        return myStore.Schema;
      }
    }
    #endregion


    #region Immutable shared part of the surrounding basic type
    /// <summary>
    /// Per-index merge record built while enumerating indexed values. It remembers the layer that
    /// first produced the record, the serialized value and whether a removal mark was seen.
    /// </summary>
    internal struct IndexedValues
    {
      public object ValueSerialized;
      public int LayerIndex;
      public bool IsRemoved;

      /// <summary>
      /// A record is consistent once it holds a value. A record created from a removal mark alone
      /// is not consistent.
      /// </summary>
      public bool IsConsistent()
      {
        return ! (ValueSerialized == null);
      }
    } // struct IndexedValues
    #endregion


    #region Operations
    /// <summary>
    /// Builds the entry's path, appends the entry-value component and reads the layered storage. A
    /// stored value is deserialized; a missing value or a read failure falls back to the entry's
    /// default.
    /// </summary>
    object IContextBoundSettingsStore.GetValue (SettingsScalarEntry entry, IDictionary<SettingsKey, Object> keyIndices)
    {
      if (entry == null)
        throw new ArgumentNullException("entry");
      myLifetimeLimitOnly.AssertIsAlive();

      var cacheComponents = KeyPathComponentsCache.BeginUse(myChangeDispatch, myLogger);
      try
      {
        // The fill helper always returns true after filling the path.
        if (! FillKeyPathComponentsAndCheckIsDefined_NotActuallyCheckingAnymore (cacheComponents, entry, null, keyIndices))
          return entry.GetDefaultValueInEntryMemberType();

        object value;
        try
        {
          // The value lives one level below the entry's own path, under the entry-value metadata
          // component.
          cacheComponents.Components.Add (StoreToStorageTranslation.Metadata.AsPathComponent.EntryValueComponent);

          value = myStorageLayered.GetRaw(cacheComponents, myTransaction);
          if (value != null)
            return SettingsEntryToSettingsStorageSerialization.DeserializeStorageValueToEntryValue(entry, value, myLogger);
        }
        catch (Exception exc)
        {
          myLogger.LogAlgorithmError(exc);
        }

        // Either a NULL value or a logged failure: fall back to the default value.
        try
        {
          // Reached when the stored value was null or reading or deserializing threw. If producing
          // the default also throws, the result is null.
          return entry.GetDefaultValueInEntryMemberType();
        }
        catch (Exception exc)
        {
          myLogger.LogAlgorithmError(exc);
          return null;
        }
      }
      finally
      {
        KeyPathComponentsCache.EndUse(myChangeDispatch, myLogger);
      }
    } // ContextBoundSettingsStoreTransient.GetValue

    /// <summary>
    /// Reads several scalar entries that share the parent of the first entry. The parent path is
    /// built once, and only the last path component is swapped per entry.
    /// </summary>
    object[] IContextBoundSettingsStore.GetValues([NotNull] IList<SettingsScalarEntry> entries, [CanBeNull] IDictionary<SettingsKey, Object> keyIndices)
    {
      if (entries == null)
        throw new ArgumentNullException("entries");
      // An empty list returns the shared empty array before the lifetime is checked or the cache
      // is taken.
      if (entries.IsEmpty<SettingsScalarEntry>())
        return (EmptyArray<object>.Instance);
      myLifetimeLimitOnly.AssertIsAlive();

      var cacheComponents = KeyPathComponentsCache.BeginUse(myChangeDispatch, myLogger);
      try
      {
        var parent = entries.First().Parent;
        var resultValues = new object [entries.Count];

        // The parent path is filled once for all entries. The loop below would fill every slot
        // with defaults if this reported the parent as undefined.
        if (! FillKeyPathComponentsAndCheckIsDefined_NotActuallyCheckingAnymore(cacheComponents, parent, keyIndices))
        {
          for (var i = resultValues.Length - 1; 0 <= i; --i)
          {
            try
            {
              // An entry with a different parent is only reported. Processing continues with the
              // first entry's parent path.
              if (entries[i].Parent != parent)
              {
                var ex = new InvalidOperationException("All of the entries passed to GetValues must belong to the same parent key.");
                myLogger.LogAssertion(ex);
              }
              resultValues[i] = entries[i].GetDefaultValueInEntryMemberType();
            }
            catch (Exception exc)
            {
              myLogger.LogAlgorithmError(exc);
            }
          } // for i

          return resultValues;
        }

        try
        {
          // Records where the per-entry slot sits. For a parent path of [a, b], indexLead is 2 and
          // the list becomes [a, b, slot, value].
          var indexLead = cacheComponents.Components.Count;
          cacheComponents.Components.Add (default(KeyPathComponent));
            // Placeholder for the entry's own path component, replaced for each entry below.
          cacheComponents.Components.Add (StoreToStorageTranslation.Metadata.AsPathComponent.EntryValueComponent);

          // Walks from the last entry to the first, but each result is stored at its entry's
          // index, so the output order matches the input order.
          for (var i = resultValues.Length - 1; 0 <= i; --i)
          {
            try
            {
              var entry = entries[i];

              if (entry.Parent != parent)
              {
                var ex = new InvalidOperationException("All of the entries passed to GetValues must belong to the same parent key.");
                myLogger.LogAssertion(ex);
              }
              // Puts the entry's own last path component into the slot. Entry x then reads [a, b,
              // x, value] while the parent part stays untouched.
              cacheComponents.Components [indexLead] = entry.CachedPathComponents [entry.CachedPathComponents.Length - 1].Component;

              try
              {
                // A null raw value or a failed read yields the entry's default. A failure outside
                // this inner try leaves that slot null.
                var value = myStorageLayered.GetRaw(cacheComponents, myTransaction);
                if (value != null)
                  resultValues[i] = SettingsEntryToSettingsStorageSerialization.DeserializeStorageValueToEntryValue(entry, value, myLogger);
                else
                  resultValues[i] = entries[i].GetDefaultValueInEntryMemberType();
              }
              catch (Exception exc)
              {
                myLogger.LogAlgorithmError(exc);
                resultValues[i] = entries[i].GetDefaultValueInEntryMemberType();
              }
            }
            catch (Exception exc)
            {
              myLogger.LogAlgorithmError(exc);
            }
          } // for i
        }
        catch (Exception exc)
        {
          myLogger.LogAlgorithmError(exc);
        }

        // Entries whose processing threw outside the inner try keep a null slot in the result.
        return resultValues;
      }
      finally
      {
        KeyPathComponentsCache.EndUse(myChangeDispatch, myLogger);
      }
    } // ContextBoundSettingsStoreTransient.GetValues

    /// <summary>
    /// Fills the key's path, passing the checking callback to FillKeyPathComponents, and returns
    /// FillKeyPathComponents' result.
    /// </summary>
    bool FillKeyPathComponentsAndCheckIsDefined (KeyPathComponents keyPathComponents, [NotNull] SettingsKey key, [CanBeNull] IDictionary<SettingsKey, Object> keyIndices)
    {
      return StoreToStorageTranslation.FillKeyPathComponents (keyPathComponents, key, keyIndices, myLogger,
        myFFillKeyPathComponentsAndCheckIsDefined_CheckKey);
    }

    /// <summary>
    /// Same fill with the checking callback, but the fill result is discarded and true is returned.
    /// </summary>
    bool FillKeyPathComponentsAndCheckIsDefined_NotActuallyCheckingAnymore (KeyPathComponents keyPathComponents, [NotNull] SettingsKey key, [CanBeNull] IDictionary<SettingsKey, Object> keyIndices)
    {
      StoreToStorageTranslation.FillKeyPathComponents (keyPathComponents, key, keyIndices, myLogger,
        myFFillKeyPathComponentsAndCheckIsDefined_CheckKey);
      return true;
    }

    /// <summary>
    /// Fills the parent key's path with checking. Only if that succeeds does it append the entry's
    /// own component and return true.
    /// </summary>
    bool FillKeyPathComponentsAndCheckIsDefined (KeyPathComponents keyPathComponents, [NotNull] SettingsEntry entry, [CanBeNull] object indexToEntry, [CanBeNull] IDictionary<SettingsKey, Object> keyIndices)
    {
      if (! StoreToStorageTranslation.FillKeyPathComponents (keyPathComponents, entry.Parent, keyIndices, myLogger,
        myFFillKeyPathComponentsAndCheckIsDefined_CheckKey))
          return false;
      StoreToStorageTranslation.AppendEntryKeyPathComponent (keyPathComponents, entry, indexToEntry, keyIndices, myLogger);
      return true;
    }

    /// <summary>
    /// Fills the parent path with no callback, appends the entry component, and returns true
    /// unconditionally.
    /// </summary>
    bool FillKeyPathComponentsAndCheckIsDefined_NotActuallyCheckingAnymore (KeyPathComponents keyPathComponents, [NotNull] SettingsEntry entry, [CanBeNull] object indexToEntry, [CanBeNull] IDictionary<SettingsKey, Object> keyIndices)
    {
      StoreToStorageTranslation.FillKeyPathComponents (keyPathComponents, entry.Parent, keyIndices, myLogger, null);
      StoreToStorageTranslation.AppendEntryKeyPathComponent (keyPathComponents, entry, indexToEntry, keyIndices, myLogger);
      return true;
    }

    /// <summary>
    /// Same path building as the variant above, without a result. The write operations use this
    /// one.
    /// </summary>
    void FillKeyPathComponentsWithoutChecking (KeyPathComponents keyPathComponents, [NotNull] SettingsEntry entry, [CanBeNull] object indexToEntry, [CanBeNull] IDictionary<SettingsKey, Object> keyIndices)
    {
      StoreToStorageTranslation.FillKeyPathComponents (keyPathComponents, entry.Parent, keyIndices, myLogger, null);
      StoreToStorageTranslation.AppendEntryKeyPathComponent (keyPathComponents, entry, indexToEntry, keyIndices, myLogger);
    }

    /// <summary>
    /// Probes whether the path built so far is marked defined. It temporarily appends the
    /// key-index-defined component, reads the layered storage, and removes the component in finally
    /// so the caller's path comes back unchanged even on failure.
    /// </summary>
    private bool FillKeyPathComponentsAndCheckIsDefined_CheckKey (KeyPathComponents keyPathComponents)
    {
      if (keyPathComponents.Components == null)
        throw new InvalidOperationException("Components are NULL.");

      keyPathComponents.Components.Add (StoreToStorageTranslation.Metadata.AsPathComponent.KeyIndexDefinedComponent);
      object moduleValue;
      try
      {
        moduleValue = myStorageLayered.GetRaw (keyPathComponents, myTransaction);
      }
      catch (Exception exc)
      {
        myLogger.LogAlgorithmError(exc);
        return false;
      }
      finally
      {
        keyPathComponents.Components.RemoveAt (keyPathComponents.Components.Count - 1);
      }

      // Only a stored boxed true counts as defined. A missing value, false, any other value or a
      // read failure gives false.
      return (object.Equals (moduleValue, BooleanBoxes.True));
    } // ContextBoundSettingsStoreTransient.FillKeyPathComponentsAndCheckIsDefined_CheckKey


    /// <summary>
    /// Serializes and writes a scalar entry's value under its entry-value component. A null value
    /// throws before anything is written.
    /// </summary>
    void IContextBoundSettingsStore.SetValue (SettingsScalarEntry entry, object value, IDictionary<SettingsKey, Object> keyIndices)
    {
      if (entry == null)
        throw new ArgumentNullException("entry");
      if (value == null)
        throw new ArgumentNullException("value");
      myLifetimeLimitOnly.AssertIsAlive();

      SettingsStorageOnMountPoints.SetFlags shallIgnoreReadonly = 0;
      try
      {
        // When the value equals the entry's default, the Soft set flag is added to the write
        // flags. If comparing with the default throws, no extra flag is added.
        shallIgnoreReadonly = (object.Equals (value, entry.GetDefaultValueInEntryMemberType()) ? SettingsStorageOnMountPoints.SetFlags.Soft : 0);
      }
      catch (Exception eX)
      {
        myLogger.LogAlgorithmError(eX);
      }

      var cacheComponents = KeyPathComponentsCache.BeginUse(myChangeDispatch, myLogger);
      try
      {
        FillKeyPathComponentsWithoutChecking (cacheComponents, entry, null, keyIndices);
        try
        {
          cacheComponents.Components.Add (StoreToStorageTranslation.Metadata.AsPathComponent.EntryValueComponent);

          object storageValue;
          try
          {
            // A serialization failure is logged and leaves storageValue null, which skips the
            // write below.
            storageValue = SettingsEntryToSettingsStorageSerialization.SerializeEntryValueToStorageValue (entry, value, myLogger);
          }
          catch (Exception eX)
          {
            myLogger.LogAlgorithmError(eX);
            storageValue = null;
          }

          if (storageValue != null)
            // Writes the value no matter what the previous (saved) value is.
            myStorageLayered.SetSmartRaw (cacheComponents, storageValue, myIsIgnoringReadonlyFlag | shallIgnoreReadonly, myTransaction);
        }
        catch (Exception eX)
        {
          myLogger.LogAlgorithmError(eX);
        }
      }
      finally
      {
        KeyPathComponentsCache.EndUse(myChangeDispatch, myLogger);
      }
    } // ContextBoundSettingsStoreTransient.SetValue

    /// <summary>
    /// Writes the entry's default back under its entry-value component. IsNullValueOk is added to
    /// the flags for this write.
    /// </summary>
    void IContextBoundSettingsStore.ResetValue ([NotNull] SettingsScalarEntry entry, IDictionary<SettingsKey, Object> keyIndices)
    {
      if (entry == null)
        throw new ArgumentNullException("entry");
      myLifetimeLimitOnly.AssertIsAlive();

      var cacheComponents = KeyPathComponentsCache.BeginUse(myChangeDispatch, myLogger);
      try
      {
        FillKeyPathComponentsWithoutChecking (cacheComponents, entry, null, keyIndices);
        try
        {
          cacheComponents.Components.Add (StoreToStorageTranslation.Metadata.AsPathComponent.EntryValueComponent);

          var defaultValue = entry.GetDefaultValueInEntryMemberType();

          // A null default is replaced by the storage default for the entry's storage type;
          // otherwise the default is serialized. Either result may be null, and then nothing is
          // written.
          var storageValue = (defaultValue == null) ? SettingsStorageHelpers.GetStorageDefaultValue (entry.SettingsStorageEntryType)
              : SettingsEntryToSettingsStorageSerialization.SerializeEntryValueToStorageValue (entry, defaultValue, myLogger); // Can result NULL!
          if (storageValue != null)
            // Writes the value no matter what the previous (saved) value is.
            myStorageLayered.SetSmartRaw (cacheComponents, storageValue, myIsIgnoringReadonlyFlag | SettingsStorageOnMountPoints.SetFlags.IsNullValueOk, myTransaction);
        }
        catch (Exception eX)
        {
          myLogger.LogAlgorithmError(eX);
        }
      }
      finally
      {
        KeyPathComponentsCache.EndUse(myChangeDispatch, myLogger);
      }
    } // ContextBoundSettingsStoreTransient.ResetValue
    
    /// <summary>
    /// Reads one indexed value. A value found on some mount is ignored when that same mount also
    /// carries a removal mark for the index.
    /// </summary>
    object IContextBoundSettingsStore.GetIndexedValue (SettingsIndexedEntry entry, object entryIndex, IDictionary<SettingsKey, Object> keyIndices)
    {
      if (entry == null)
        throw new ArgumentNullException("entry");
      if (entryIndex == null)
        throw new ArgumentNullException("entryIndex");
      myLifetimeLimitOnly.AssertIsAlive();

      var cacheComponents = KeyPathComponentsCache.BeginUse(myChangeDispatch, myLogger);
      try
      {
        // The fill helper always returns true after filling the path, which includes entryIndex.
        if (! FillKeyPathComponentsAndCheckIsDefined_NotActuallyCheckingAnymore (cacheComponents, entry, entryIndex, keyIndices))
          return null;

        SettingsStorageOnMountPoints.ValueFromMount valueGot;
        object moduleValue;
        try
        {
          cacheComponents.Components.Add (StoreToStorageTranslation.Metadata.AsPathComponent.EntryIndexedValueComponent);

          // Besides the value, GetExRaw reports which mount supplied it, and that mount is used
          // for the removal check.
          valueGot = myStorageLayered.GetExRaw (cacheComponents, myTransaction, myLogger);
          if (valueGot.Value == null)
            return null;

          // Swaps the last component from indexed value to removal mark, keeping the rest of the
          // path. The check then reads only the supplying mount.
          cacheComponents.Components [cacheComponents.Components.Count - 1] = StoreToStorageTranslation.Metadata.AsPathComponent.EntryIndexRemovedComponent;
          moduleValue = // The removal mark on the same mount the value came from.
            ISettingsStorageMountPointEx.MountGetRaw (valueGot.Mount, cacheComponents, myTransaction, myLogger);
          if (object.Equals (moduleValue, BooleanBoxes.True))
            return null;

          // Deserialization failures, like every other failure in this block, are logged and turn
          // into null.
          return SettingsEntryToSettingsStorageSerialization.DeserializeStorageValueToEntryValue (entry, valueGot.Value, myLogger);
        }
        catch (Exception exc)
        {
          myLogger.LogAlgorithmError(exc);
          return null;
        }
      }
      finally
      {
        KeyPathComponentsCache.EndUse(myChangeDispatch, myLogger);
      }
    } // ContextBoundSettingsStoreTransient.GetIndexedValue

    /// <summary>
    /// Writes an indexed value through SetIndexedValueCore in set mode. A null value throws before
    /// the cache is taken.
    /// </summary>
    void IContextBoundSettingsStore.SetIndexedValue (SettingsIndexedEntry entry, object entryIndex, IDictionary<SettingsKey, Object> keyIndices, object value)
    {
      if (entry == null)
        throw new ArgumentNullException("entry");
      if (entryIndex == null)
        throw new ArgumentNullException("entryIndex");
      if (value == null)
        throw new ArgumentNullException("value");
      myLifetimeLimitOnly.AssertIsAlive();

      var cacheComponents = KeyPathComponentsCache.BeginUse(myChangeDispatch, myLogger);
      try
      {
        FillKeyPathComponentsWithoutChecking (cacheComponents, entry, entryIndex, keyIndices);

        try
        {
          SetIndexedValueCore(cacheComponents, entry, entryIndex, value, false);
        }
        catch (Exception eX)
        {
          myLogger.LogAlgorithmError(eX);
          return;
        }
      }
      finally
      {
        KeyPathComponentsCache.EndUse(myChangeDispatch, myLogger);
      }
    } // ContextBoundSettingsStoreTransient.SetIndexedValue
    
    /// <remarks>
    /// Sets the specified indexed entry's value in the settings store, or marks it as removed.
    /// </remarks>
    private void SetIndexedValueCore (
        KeyPathComponents keyPathComponents,
        [NotNull] SettingsIndexedEntry entry,
        [NotNull] object entryIndex,
        [CanBeNull] object value,
        bool isRemovingIndexedValue)
    {
      if (entry == null)
        throw new ArgumentNullException ("entry");
      if (entryIndex == null)
        throw new ArgumentNullException("entryIndex");
      // In set mode a value is required. In remove mode the value is ignored.
      if (! isRemovingIndexedValue && value == null)
        throw new ArgumentNullException ("value", "The value must be defined unless we're in Remove mode.");

      var keyList=keyPathComponents.Components;
      if (keyList == null)
      {
        myLogger.LogAssertion( new InvalidOperationException("Key path components must not be NULL."));
        return;
      }

      keyList.Add (StoreToStorageTranslation.Metadata.AsPathComponent.EntryIndexedValueComponent);
      try
      {
        object storageValue = (isRemovingIndexedValue)
                                ? SettingsStorageHelpers.GetStorageDefaultValue(entry.SettingsStorageIndexedValueType)
                                : SettingsEntryToSettingsStorageSerialization.SerializeEntryValueToStorageValue (entry, value, myLogger);

        // True goes with the removal mark when removing, and false when setting.
        var valueWhenPresent = (isRemovingIndexedValue) ? BooleanBoxes.True : BooleanBoxes.False;

        // Remove mode adds Soft and set mode adds the
        // ExceptionAlrightResetsOnSetSmartRawCoveracyAllowed flag, both on top of the store's
        // readonly flag bits.
        var doSF_Soft = myIsIgnoringReadonlyFlag
          | (isRemovingIndexedValue ? SettingsStorageOnMountPoints.SetFlags.Soft : 0)
          | ((! isRemovingIndexedValue) ? SettingsStorageOnMountPoints.SetFlags.ExceptionAlrightResetsOnSetSmartRawCoveracyAllowed : 0);

        // Writes the value no matter what the previous (saved) value is.
        var removedName = StoreToStorageTranslation.Metadata.AsPathComponent.EntryIndexRemovedComponent;
        myStorageLayered.SetSmartRaw(keyPathComponents, storageValue, doSF_Soft, myTransaction, ref removedName, valueWhenPresent);
      }
      finally
      {
        keyList.RemoveAt (keyList.Count - 1);
      }
    } // ContextBoundSettingsStoreTransient.SetIndexedValueCore

    /// <summary>
    /// Marks an indexed value as removed through SetIndexedValueCore in remove mode, passing no
    /// value.
    /// </summary>
    void IContextBoundSettingsStore.RemoveIndexedValue ([NotNull] SettingsIndexedEntry entry, [NotNull] object entryIndex, IDictionary<SettingsKey, Object> keyIndices)
    {
      if (entry == null)
        throw new ArgumentNullException("entry");
      if (entryIndex == null)
        throw new ArgumentNullException("entryIndex");
      myLifetimeLimitOnly.AssertIsAlive();

      var cacheComponents = KeyPathComponentsCache.BeginUse(myChangeDispatch, myLogger);
      try
      {
        FillKeyPathComponentsWithoutChecking (cacheComponents, entry, entryIndex, keyIndices);

        try
        {
          SetIndexedValueCore (cacheComponents, entry, entryIndex, null, true);
          return;
        }
        catch (Exception eX)
        {
          myLogger.LogAlgorithmError(eX);
          return;
        }
      }
      finally
      {
        KeyPathComponentsCache.EndUse(myChangeDispatch, myLogger);
      }
    } // ContextBoundSettingsStoreTransient.RemoveIndexedValue

    /// <returns>The decoded indexed values by their entry indices.</returns>
    IDictionary<object, Object> IContextBoundSettingsStore.EnumIndexedValues ([NotNull] SettingsIndexedEntry entry, IDictionary<SettingsKey, Object> keyIndices)
    {
      if (entry == null)
        throw new ArgumentNullException ("entry");
      myLifetimeLimitOnly.AssertIsAlive();

      var cacheComponents = KeyPathComponentsCache.BeginUse(myChangeDispatch, myLogger);
      try
      {
        // Missing.Value is passed as the entry index. The fill helper always returns true.
        if (! FillKeyPathComponentsAndCheckIsDefined_NotActuallyCheckingAnymore (cacheComponents, entry, Missing.Value, keyIndices))
          return (EmptyDictionary<Object, Object>.Instance);

        // Keyed by the raw index component, that is, the second-to-last path component of each
        // enumerated item.
        var mapItems = new Dictionary<KeyPathComponent, IndexedValues>();

        // 2#: Collect raw values:
        const int skipLeaf = 2;

        IList<ISettingsStorageMountPoint> mounts = myMountsInfo.Mounts;
        Int32 nit;
        for (nit = 0; nit < mounts.Count; ++nit)
        {
          // Copies the loop counter because a for loop has a single shared variable, while each
          // delegate needs the layer index of its own iteration.
          var nCurrentLayerIndex = nit;
          var action = (Action<KeyPathComponents, object>) delegate (KeyPathComponents subkey, object value)
            {
              // A null raw value is reported and the item is skipped.
              if (value == null)
              {
              myLogger.LogAssertion(new ArgumentNullException("value",
                  "The enumeration raw storage value coming into the callback must not be NULL."));
              return;
              }

              var keyList = subkey.Components;
              var posKey = keyList.Count;
              var kprComponent = keyList [posKey - 2];
              // Only index components that start with ValueInLocalNamePrefix are taken as entry
              // indices. All other children of the entry are ignored.
              if (kprComponent.GetFirstChar() != StoreToStorageTranslation.PathComposition.ValueInLocalNamePrefix)
                return;

              // IndexedValues is a struct, so entryvalue is a copy. Every change below is written
              // back into mapItems for it to take effect.
              IndexedValues entryvalue;
              var defined = mapItems.TryGetValue (kprComponent, out entryvalue);

              // An inconsistent record from another layer is started anew.
              if (defined && (! entryvalue.IsConsistent()) && entryvalue.LayerIndex != nCurrentLayerIndex)
                defined = false;

              var componentKprConstructed = keyList [posKey - 1];
              if (componentKprConstructed.Equals(StoreToStorageTranslation.Metadata.AsPathComponent.EntryIndexedValueComponent))
              {
                // Data for an index already owned by an earlier layer is ignored. Only the owning
                // layer may add to the record.
                if (defined)
                {
                  if (entryvalue.LayerIndex == nCurrentLayerIndex)
                  {
                    // A second value for the same index on the same layer is reported, and the
                    // later one overwrites the first.
                    if (entryvalue.ValueSerialized != null)
                      myLogger.LogOuterDataException(new InvalidOperationException("An indexed entry value has been encountered twice on the same layer."));
                    entryvalue.ValueSerialized = value;

                    mapItems [kprComponent] = entryvalue;
                  }
                }
                else
                  mapItems [kprComponent] = new IndexedValues ()
                {
                  LayerIndex = nCurrentLayerIndex,
                  ValueSerialized = value,
                  IsRemoved = false,
                };
              }
              else
              if (componentKprConstructed.Equals(StoreToStorageTranslation.Metadata.AsPathComponent.EntryIndexRemovedComponent))
              {
                if (defined)
                {
                  if (entryvalue.LayerIndex == nCurrentLayerIndex)
                  {
                    // A second removal mark on the same layer is reported, and the record stays
                    // removed.
                    if (entryvalue.IsRemoved)
                      myLogger.LogOuterDataException(new InvalidOperationException("An indexed entry value removal record has been encountered twice on the same layer."));
                    entryvalue.IsRemoved = true;

                    mapItems [kprComponent] = entryvalue;
                  }
                }
                else
                  mapItems [kprComponent] = new IndexedValues ()
                {
                  LayerIndex = nCurrentLayerIndex,
                  ValueSerialized = null,
                  IsRemoved = true,
                };
              }
            }; // END delegate onItem

          // A failure while enumerating one mount is logged, and the remaining mounts are still
          // enumerated.
          try
          {
            var mount = mounts [nCurrentLayerIndex];

            // Accumulate the wanted data onto the prepared 'mapItems' object.
            ISettingsStorageMountPointEx.MountEnumRaw (mount, cacheComponents, skipLeaf, action, myTransaction, myLogger);
          }
          catch (Exception eX)
          {
            myLogger.LogAlgorithmError(eX);
          }
        } // for nit

        // 3#: Deserialize the collected entry indices and values:

        var result = new Dictionary<object, object>();
        foreach (var it in mapItems)
        {
          try
          {
            // Indices whose record carries a removal mark, or which hold no value, are left out of
            // the result.
            if (it.Value.IsRemoved)
              continue;

            if (! it.Value.IsConsistent())
              continue;

            if (it.Value.ValueSerialized == null)
              continue;

            // The first character of the index component is the prefix checked during collection.
            // It is dropped before the rest is deserialized into an entry index.
            var keyIndex = SettingsEntryToSettingsStorageSerialization.DeserializeStorageKeyToEntryIndex(entry, it.Key.GetTextWithoutFirstCharSlow(), myLogger);
            if (keyIndex == null)
              continue;

            var valueDeserialized = SettingsEntryToSettingsStorageSerialization.DeserializeStorageValueToEntryValue(entry, it.Value.ValueSerialized, myLogger);
            if (valueDeserialized == null)
              continue;

            // An index that deserializes equal to an earlier one overwrites that earlier result.
            result [keyIndex] = valueDeserialized;
          }
          catch (Exception eX)
          {
            myLogger.LogAlgorithmError(eX);
          }
        } // foreach it mapItems

        return result;
      }
      finally
      {
        KeyPathComponentsCache.EndUse(myChangeDispatch, myLogger);
      }
    } // ContextBoundSettingsStoreTransient.EnumIndexedValues

    /// <summary>
    /// Lists the defined indices of an indexed key. Per-mount key-defined flags are merged so the
    /// first mount in order decides each index, and indices whose flag is false are dropped.
    /// </summary>
    [NotNull]
    IEnumerable<object> IContextBoundSettingsStore.EnumIndexedKey (
      [NotNull] SettingsIndexedKey key,
      [CanBeNull] IDictionary<SettingsKey, Object> parentKeyIndices)
    {
      if (key == null)
        throw new ArgumentNullException("key");
      myLifetimeLimitOnly.AssertIsAlive();

      var cacheComponents = KeyPathComponentsCache.BeginUse(myChangeDispatch, myLogger);
      try
      {
        // With a parent, the parent's path must check as defined, otherwise the result is empty.
        // Without one, a default component fills the root slot.
        if (key.Parent != null)
        {
          if (! FillKeyPathComponentsAndCheckIsDefined (cacheComponents, key.Parent, parentKeyIndices))
            return EmptyArray<object>.Instance;
        }
        else
          cacheComponents.Components.Add (default(KeyPathComponent));

        // Appends the key's own last path component, so the enumeration runs under the key itself.
        cacheComponents.Components.Add (key.CachedPathComponents [key.CachedPathComponents.Length - 1].Component);

        // 2#: Collect raw values:
        var mapItems = new Dictionary<KeyPathComponent, bool>();
        const int skipLeaf = 2;
        IList<ISettingsStorageMountPoint> mounts = myMountsInfo.Mounts;
        Action<KeyPathComponents, object> onItem = null;

        Int32 nit;
        for (nit = 0; nit < mounts.Count; ++nit)
        {
          try
          {
            var mount = mounts [nit];

            // The callback is created once, on the first iteration, and reused for every mount,
            // since it captures nothing that changes per mount.
            onItem = onItem ?? ((subkey, value) =>
              {
                var keyList = subkey.Components;
                var posKey = keyList.Count;
                // Only boolean values are considered, which fits the key-defined flag written by
                // CreateIndexedKey and DeleteIndexedKey.
                if (! (value is bool))
                  return; // Ignore.
                var kprComponent = keyList [posKey - 2];
                if (kprComponent.GetFirstChar () != StoreToStorageTranslation.PathComposition.ValueInLocalNamePrefix)
                  return; // Ignore.
                // Only the first instance of a key is accepted.
                if (keyList [posKey - 1].Equals (StoreToStorageTranslation.Metadata.AsPathComponent.KeyIndexDefinedComponent)
                  && ! mapItems.ContainsKey (kprComponent))
                    mapItems [kprComponent] = (bool) value;
              });

            // Accumulate the wanted data onto the prepared 'mapItems' object.
            ISettingsStorageMountPointEx.MountEnumRaw (mount, cacheComponents, skipLeaf, onItem, myTransaction, myLogger);
          }
          catch (Exception eX)
          {
            // A failing mount is logged and skipped.
            myLogger.LogAlgorithmError(eX);
          }
        }

        // 3#: Deserialize the defined key indices:
        return mapItems
          .SelectNotNull (
          (KeyValuePair<KeyPathComponent, bool> pair) =>
            {
              try
              {
                if (! pair.Value) // FALSE marks a deleted key.
                  return null;
                // Drops the prefix character and deserializes the rest into a key index. A null
                // result or a failure leaves the index out.
                return SettingsEntryToSettingsStorageSerialization.DeserializeStorageKeyToKeyIndex (key,
                  pair.Key.GetTextWithoutFirstCharSlow (), myLogger);
              }
              catch (Exception eX)
              {
                myLogger.LogAlgorithmError(eX);
                return null;
              }
            });
      }
      finally
      {
        KeyPathComponentsCache.EndUse(myChangeDispatch, myLogger);
      }
    } // ContextBoundSettingsStoreTransient.EnumIndexedKey

    /// <summary>
    /// Builds the key's path with myFCreateIndexedKey_DefineKey as the callback of
    /// FillKeyPathComponents.
    /// </summary>
    void IContextBoundSettingsStore.CreateIndexedKey (SettingsIndexedKey key, IDictionary<SettingsKey, Object> keyIndices)
    {
      if (key == null)
        throw new ArgumentNullException("key");
      if (keyIndices == null)
        throw new ArgumentNullException("keyIndices");
      myLifetimeLimitOnly.AssertIsAlive();

      var cacheComponents = KeyPathComponentsCache.BeginUse(myChangeDispatch, myLogger);
      try
      {
        StoreToStorageTranslation.FillKeyPathComponents (cacheComponents, key, keyIndices, myLogger,
          myFCreateIndexedKey_DefineKey);
      }
      finally
      {
        KeyPathComponentsCache.EndUse(myChangeDispatch, myLogger);
      }
    }

    /// <summary>
    /// Marks the path built so far as defined by writing boxed true under the key-index-defined
    /// component. It returns false without writing when the last component is the AtInvalidKeyIndex
    /// value.
    /// </summary>
    private bool CreateIndexedKey_DefineKey (KeyPathComponents keyPathComponents)
    {
      var cacheComponentList = keyPathComponents.Components;
      if (cacheComponentList [cacheComponentList.Count - 1].Content ==
        StoreToStorageTranslation.Metadata.WithMetadataPrefixComposed.AtInvalidKeyIndex)
      {
        return false;
      }
      cacheComponentList.Add (StoreToStorageTranslation.Metadata.AsPathComponent.KeyIndexDefinedComponent);
      try
      {
        myStorageLayered.SetSmartRaw (keyPathComponents, BooleanBoxes.True, myIsIgnoringReadonlyFlag, myTransaction);
        // Returns true both after a successful write and after a logged write failure.
        return true;
      }
      catch (Exception eX)
      {
        myLogger.LogAlgorithmError(eX);
        return true;
      }
      finally
      {
        // Removes the appended component so FillKeyPathComponents gets its path back unchanged.
        cacheComponentList.RemoveAt (cacheComponentList.Count - 1);
      }
    } // ContextBoundSettingsStoreTransient.CreateIndexedKey_DefineKey

    /// <summary>
    /// Erases the key's stored subtree when it checks as defined. In every case it then writes
    /// false under the key-index-defined component, which EnumIndexedKey reads as deleted.
    /// </summary>
    void IContextBoundSettingsStore.DeleteIndexedKey (SettingsIndexedKey key, IDictionary<SettingsKey, Object> keyIndices)
    {
      if (key == null)
        throw new ArgumentNullException("key");
      if (keyIndices == null)
        throw new ArgumentNullException("keyIndices");
      myLifetimeLimitOnly.AssertIsAlive();

      var cacheComponents = KeyPathComponentsCache.BeginUse(myChangeDispatch, myLogger);
      try
      {
        bool true_notfalse;

        {
          // The defined check also fills the key's path into the buffer, so it must run before the
          // erase and the write that use that path.
          true_notfalse = FillKeyPathComponentsAndCheckIsDefined (cacheComponents, key, keyIndices);
          if (true_notfalse)
          {
            try
            {
              // The readonly-ignore setting is passed as a bool, true when any flag bit is set.
              myStorageLayered.EraseRaw (cacheComponents, ! (myIsIgnoringReadonlyFlag == 0), myTransaction);
            }
            catch (Exception exc)
            {
              myLogger.LogAlgorithmError(exc);
            }
          }

          // The false flag is written even if the key was undefined or the erase threw.
          try // even if the above has thrown an exception
          {
            // This component is not removed afterwards. The buffer is cleared when the outermost
            // EndUse runs.
            cacheComponents.Components.Add (StoreToStorageTranslation.Metadata.AsPathComponent.KeyIndexDefinedComponent);

            myStorageLayered.SetSmartRaw (cacheComponents, BooleanBoxes.False, myIsIgnoringReadonlyFlag | SettingsStorageOnMountPoints.SetFlags.IsNullValueOk, myTransaction);
          }
          catch (Exception exc)
          {
            myLogger.LogAlgorithmError(exc);
          }
        }
      }
      finally
      {
        KeyPathComponentsCache.EndUse(myChangeDispatch, myLogger);
      }
    } // ContextBoundSettingsStoreTransient.DeleteIndexedKey

    /// <summary>
    /// Reports whether the key's path resolves with a stored key-index-defined value of true, using
    /// the checking callback.
    /// </summary>
    bool IContextBoundSettingsStore.IsIndexedKeyDefined (SettingsKey key, IDictionary<SettingsKey, Object> keyIndices)
    {
      if (key == null)
        throw new ArgumentNullException("key");
      myLifetimeLimitOnly.AssertIsAlive();

      var cacheComponents = KeyPathComponentsCache.BeginUse(myChangeDispatch, myLogger);
      try
      {
        return FillKeyPathComponentsAndCheckIsDefined (cacheComponents, key, keyIndices);
      }
      finally
      {
        KeyPathComponentsCache.EndUse(myChangeDispatch, myLogger);
      }
    } // ContextBoundSettingsStoreTransient.IsIndexedKeyDefined

    // Gets the snapshot of the stored keys under the given root key.
    SettingsStoreChangeArgs IContextBoundSettingsStore.GetSnapshot (SettingsKey keyRoot, IDictionary<SettingsKey, Object> keyIndices)
    {
      myLifetimeLimitOnly.AssertIsAlive();

      try
      {
        var keysInSnapshot = new List<KeyPathComponents>();
        Action<KeyPathComponents, object> action = (components, o) =>
        {
          // Cloned because the enumeration may pass a reused component list, and each collected
          // path must keep its own copy.
          var subKeyClone = components.Clone();

          // Paths with fewer than two components are not collected.
          if (subKeyClone.Components.IsNullOrEmpty() || subKeyClone.Components.Count == 1)
            return;

          // The first component is blanked in the copy, so paths in the snapshot do not keep what
          // was in that slot.
          subKeyClone.Components [0] = default(KeyPathComponent);

          keysInSnapshot.Add (subKeyClone);
        };

        var cacheComponents = KeyPathComponentsCache.BeginUse (myChangeDispatch, myLogger);
        try
        {
          if (keyRoot != null)
          {
            StoreToStorageTranslation.FillKeyPathComponents (cacheComponents, keyRoot, keyIndices, myLogger, null);
          }
          else
            cacheComponents.Components.Add (default(KeyPathComponent));

          // Enumerates from the root path built above, passing 0 where the indexed enumerations
          // pass 2.
          myStorageLayered.EnumRaw (cacheComponents, 0, action, myTransaction);
        }
        finally
        {
          KeyPathComponentsCache.EndUse (myChangeDispatch, myLogger);
        }

        // Sorted before it is wrapped in the sorted hash set.
        keysInSnapshot.Sort();

        return new SettingsStoreChangeArgs (new JetHashSetSorted<KeyPathComponents> (keysInSnapshot), myStore.Schema, myLogger);
      }
      catch (Exception exc)
      {
        myLogger.LogAlgorithmError(exc);
        return new SettingsStoreChangeArgs (new JetHashSetSorted<KeyPathComponents>(), myStore.Schema, myLogger);
      }
    } // ContextBoundSettingsStoreTransient.GetSnapshot
    #endregion


    #region Private Immutable Instance Data
    /// <summary>
    /// Optional. It is passed to every storage read and write, including the single-mount calls.
    /// </summary>
    [CanBeNull]
    private readonly ISettingsStorageTransactionContext
      myTransaction;

    /// <summary>
    /// Suppressed and resumed only through KeyPathComponentsCached, around the outermost use of the
    /// path buffer on each thread.
    /// </summary>
    private readonly ISettingsChangeDispatch
      myChangeDispatch;

    protected readonly ILogger
      myLogger;

    /// <summary>
    /// Cached callbacks for FillKeyPathComponents, assigned once in the constructor: one probes the
    /// key-defined flag, the other writes it.
    /// </summary>
    private readonly Func<KeyPathComponents, bool>
      myFFillKeyPathComponentsAndCheckIsDefined_CheckKey,
      myFCreateIndexedKey_DefineKey;
    #endregion

    #region Private Runtime Data
    /// <summary>
    /// Layered view over the same mounts info as myMountsInfo. Every read, write, erase and full
    /// enumeration goes through it.
    /// </summary>
    private readonly SettingsStorageOnMountPoints
      myStorageLayered;
    #endregion
  } // ContextBoundSettingsStoreTransient

} // namespace
