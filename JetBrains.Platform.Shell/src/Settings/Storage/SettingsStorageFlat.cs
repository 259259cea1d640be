/*
 * Keeps settings values keyed by KeyPathComponents in two dictionaries. One holds the entries that
 * were last loaded or saved through a serialization callback. The other is a pending diff in which
 * a null value marks an erased key. Reads look at the diff first and then at the loaded entries;
 * Set and EraseSubtree write only to the diff. Save folds the diff into the entries before handing
 * them to the backend, and Load replaces or merges the entries from it. Transactions get their own
 * SettingsStorageFlat, seeded from a snapshot of the outer storage, whose diff Commit pushes back
 * as a batch. Every change notification also clears a trie cache of two-level child enumerations.
 */
namespace JetBrains.Application.Settings.Storage
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading;
  using JetBrains.Annotations;
  using JetBrains.Application.Settings.Storage.Persistence;
  using JetBrains.DataFlow;
  using JetBrains.Util;
  using JetBrains.Util.Concurrency;
  using JetBrains.Util.DataStructures;
  using JetBrains.Util.dataStructures;


  /// <summary>
  /// Represents an in-memory settings storage that is flat, i. e. recursively enumerating thru root child keys does not enumerate the children's children keys.
  /// Supports being backed by a tabular data stream. In this case, it merges the contents of the stream to the stored hierarchy. It also supports saving its contents back to the stream.
  /// Note that this content merge is not transactional. If the merge fails, it merges what it can. The state of the settings from those entries that cannot be merged is undefined.
  /// Additionally, also supports an in-transaction storage that is limited to the current transaction only.
  /// </summary>
  public class SettingsStorageFlat : ISettingsStorageSerializable, ISettingsStorage, ISettingsStorageEntriesSerialization, ISettingsStorageSerializationCommon
  {
    /// <summary>
    /// Timeout passed to every lock acquisition on the two dictionary locks, so a stuck holder
    /// delays callers by about a second instead of blocking them indefinitely.
    /// </summary>
    private static readonly TimeSpan OptionLockTimeout = TimeSpan.FromSeconds(1.0d);
    /// <summary>
    /// The same timeout as whole milliseconds (1000), for the EnterReadLock(int) overload used in
    /// Get.
    /// </summary>
    private static readonly int OptionLockTimeoutMs = (int) OptionLockTimeout.TotalMilliseconds;


    /// <summary>
    /// Non-empty name, checked in the constructor; used in trace messages, ToString and as the
    /// prefix of transaction storage names.
    /// </summary>
    [NotNull]
    private readonly string myName;

    /// <summary>
    /// Entries as of the last Load or Save; Load never stores a null value here, so every value
    /// present is a real setting.
    /// </summary>
    [NotNull]
    private readonly Dictionary<KeyPathComponents, object> myEntriesInStream = new Dictionary<KeyPathComponents, object>();
    /// <summary>
    /// Guards myEntriesInStream; no recursion is allowed, so a method holding it must not call back
    /// into code that takes it again on the same thread.
    /// </summary>
    [NotNull]
    private readonly ReaderWriterLockSlim myLockEntriesInStream = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
    /// <summary>
    /// Pending changes not yet merged into myEntriesInStream; a null value is a tombstone that
    /// hides the loaded entry, and the whole field is null when nothing is pending.
    /// </summary>
    [CanBeNull]
    private Dictionary<KeyPathComponents, object> myDiffToStream;
    /// <summary>
    /// Guards the myDiffToStream reference and its contents; Set and EraseSubtree take it in
    /// upgradeable mode so only one writer at a time runs its check-then-write sequence.
    /// </summary>
    [NotNull]
    private readonly ReaderWriterLockSlim myLockDiffToStream = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
    /// <summary>
    /// Raised to true by FireChange for ordinary edits and cleared by a successful Save; Load
    /// notifications leave it untouched.
    /// </summary>
    [NotNull]
    private readonly IProperty<bool> myIsDirty;

    /// <summary>
    /// Serializes Load and Save against each other so the entries are never replaced while a save
    /// is writing them out.
    /// </summary>
    [NotNull]
    private readonly object myLockSerialization = new object();

    /// <summary>
    /// Pool into which stored keys are interned (Intern, ParseInterned) before they become
    /// dictionary keys.
    /// </summary>
    [NotNull]
    private readonly ChunkHashSet<KeyPathComponent> myInterned = new ChunkHashSet<KeyPathComponent>();

    /// <summary>
    /// Copy-on-write array of change handlers: writers replace the whole array under
    /// myLockChangeSinksWrite, while FireChange reads the field without locking.
    /// </summary>
    [NotNull]
    private Action<SettingsStorageChangeArgs>[] myChangeSinks = EmptyArray<Action<SettingsStorageChangeArgs>>.Instance;
    /// <summary>
    /// Serializes AdviseChange's add and remove operations on myChangeSinks so two concurrent
    /// updates cannot lose one another.
    /// </summary>
    private SpinWaitLock myLockChangeSinksWrite;

    [NotNull]
    private readonly ILogger myLogger;

    /// <summary>
    /// A null logger or an empty name is rejected with ArgumentNullException before any field is
    /// set.
    /// </summary>
    public SettingsStorageFlat([NotNull] string name, [NotNull] ILogger logger)
    {
      if (logger == null)
        throw new ArgumentNullException("logger");
      if (StringUtil.IsEmpty(name))
        throw new ArgumentNullException("name");

      myName = name;
      myLogger = logger;
      myIsDirty = new Property<bool>(EternalLifetime.Instance, "IsDirty");

      // The cache reset is added first, so on every change the level-2 cache is cleared before any
      // subscriber runs and might enumerate again.
      myChangeSinks = myChangeSinks.Add(OnResetCacheChildLevel2Enumerations);
    }

    #region Cache for child-level-2 enumerations

    /// <summary>
    /// Change handler that discards cached level-2 enumerations for every changed key, so
    /// Enum_Level2Cached rebuilds them from current data on its next call.
    /// </summary>
    private void OnResetCacheChildLevel2Enumerations([NotNull] SettingsStorageChangeArgs args)
    {
      var changed = args.Keys;
      // Change sets without keys need no invalidation and skip the spin lock.
      if (changed.Count == 0)
          return;

      myLockCacheChildLevel2Enumerations.Enter();
      try
      {
        for (var i = 0; i < args.Keys.Count; i++)
        {
          // Each changed key's component path is passed to the trie's RemoveAllKeyPrefixes while
          // the cache spin lock is held.
          myCacheChildLevel2Enumerations.RemoveAllKeyPrefixes(args.Keys[i].Components);
        }
      }
      finally
      {
        myLockCacheChildLevel2Enumerations.Exit();
      }
    }

    #endregion


    /// <summary>
    /// One cache slot per enumeration root; Lock serializes building the result, and Enumeration
    /// holds the finished array, or null while it has not been built yet.
    /// </summary>
    private class ChildLevel2Enumeration
    {
      public SpinWaitLock Lock;
      public int Generation;
      /// <summary>
      /// Volatile so a thread reading without Lock sees either null or a fully built array
      /// published by another thread.
      /// </summary>
      public volatile KeyValuePair<KeyPathComponents, object>[] Enumeration;
    }


    #region ISettingsStorage implementation

    string ISettingsStorage.Name
    {
      get { return myName; }
    }

    /// <summary>
    /// With a transaction, the read goes to that transaction's own storage; otherwise the pending
    /// diff wins over the loaded entries, so a diff tombstone yields null even if the key was
    /// loaded.
    /// </summary>
    object ISettingsStorage.Get(KeyPathComponents key, ISettingsStorageTransactionContext transaction)
    {
        if (transaction != null)
          return ((ISettingsStorage) transaction.GetTransactionData<TransactionData>(this).InTransactionStorage).Get(key, null);

        object result = null;
        try
        {
          // The unlocked null test only skips the diff lock in the common case with nothing
          // pending; Save can null the field meanwhile, hence the re-test under the lock.
          if (myDiffToStream != null)
          {
            myLockDiffToStream.EnterReadLock(OptionLockTimeoutMs);
            try
            {
              // TryGetValue returns true for a tombstone too, so an erased key returns null here
              // without falling through to the loaded value.
              if (myDiffToStream != null && myDiffToStream.TryGetValue(key, out result))
                return result;
            }
            finally
            {
              myLockDiffToStream.ExitReadLock();
            }
          }
          myLockEntriesInStream.EnterReadLock(OptionLockTimeoutMs);
          try
          {
            // Reached only when the diff has no entry for the key; a missing key leaves result
            // null.
            myEntriesInStream.TryGetValue(key, out result);
          }
          finally
          {
            myLockEntriesInStream.ExitReadLock();
          }
        }
        catch (Exception exc)
        {
          // Any failure is logged rather than thrown, and the caller receives whatever result held
          // at that point, normally null.
          myLogger.LogAlgorithmError(exc);
        }
        return result;
    }
    void ISettingsStorage.Set(KeyPathComponents key, object value, ISettingsStorageTransactionContext transaction)
    {
        // This is a slightly complex function.
        // We need to move the data (conditionally) from memory to diff,
        // at the same time calculating the set of changed keys
        // in case there previously was st. else to be canceled out in the diff.
        if (transaction != null)
        {
          ((ISettingsStorage) transaction.GetTransactionData<TransactionData>(this).InTransactionStorage).Set(key, value, null);
          return;
        }
        
        // Stays null when the new value equals the effective old one, so no event is raised and
        // the dirty flag is not set.
        KeyPathComponents? changed = null;
        // The upgradeable mode lets plain readers continue while excluding a second Set or
        // EraseSubtree, so the comparison below cannot be invalidated before the write.
        myLockDiffToStream.EnterUpgradeableReadLock(OptionLockTimeout);
        try
        {
          try
          {
          object old;
          // The effective old value comes from the diff if it has the key (possibly a tombstone),
          // otherwise from the loaded entries.
          if (myDiffToStream == null || !myDiffToStream.TryGetValue(key, out old))
            using (myLockEntriesInStream.UsingReadLock(OptionLockTimeout))
              old = myEntriesInStream.TryGetValue(key);
          // Example: loaded A=1 and empty diff; Set(A,1) changes nothing; Set(A,2) stores
          // diff[A]=2; a later Set(A,1) compares with 2 and stores diff[A]=1 rather than removing
          // the diff entry.
          if (!SettingsStorageHelpers.ValueEquals(value, old))
          {
            // Taking the write lock while holding the upgradeable lock is the permitted upgrade
            // path of ReaderWriterLockSlim.
            using (myLockDiffToStream.UsingWriteLock(OptionLockTimeout))
            {
              if (myDiffToStream == null)
                myDiffToStream = new Dictionary<KeyPathComponents, object>();
              // The interned copy is both the diff key and the key reported in the change event.
              changed = key.Intern(myInterned);
              myDiffToStream[changed.Value] = value;
            }
          }
          }
          catch (Exception exc)
          {
            myLogger.LogAlgorithmError(exc);
          }
        }
        finally
        {
          myLockDiffToStream.ExitUpgradeableReadLock();
        }
        // The event fires only after every lock is released, so handlers can read or write this
        // storage without lock recursion.
        if (changed.HasValue)
        {
          var keys = new FrugalLocalList<KeyPathComponents>();
          keys.Add(changed.Value);
          FireChange(new SettingsStorageChangeArgs(keys), true);
        }
    }
    /// <summary>
    /// Reports each visible key under root with its effective value; nTakeChildLevelOnly of 0 means
    /// every depth, otherwise only keys exactly that many components below root.
    /// </summary>
    void ISettingsStorage.Enum(KeyPathComponents root, int nTakeChildLevelOnly, [NotNull] Action<KeyPathComponents, object> FCallback, ISettingsStorageTransactionContext transaction)
    {
        // The callback is checked before the transaction redirect, so a null callback fails in
        // both modes.
        if (FCallback == null)
          throw new ArgumentNullException("FCallback");

        if (transaction != null)
        {
          ((ISettingsStorage) transaction.GetTransactionData<TransactionData>(this).InTransactionStorage).Enum(root, nTakeChildLevelOnly, FCallback, null);
          return;
        }

        // A null root path is logged and treated as an empty root rather than thrown.
        if (root.Components == null)
        {
          myLogger.LogAssertion(new InvalidOperationException("Root path components must not be NULL."));
          root.Components = new List<KeyPathComponent>();
        }
        // A negative depth is logged and clamped to 0, which enumerates all depths.
        if (nTakeChildLevelOnly < 0)
        {
          myLogger.LogAssertion(new ArgumentOutOfRangeException("nTakeChildLevelOnly", nTakeChildLevelOnly, @"TakeChildLevelOnly must be nonnegative."));
          nTakeChildLevelOnly = 0;
        }

        // Only depth 2 uses the cache; other depths are recomputed on every call.
        if (nTakeChildLevelOnly == 2)
        {
            Enum_Level2Cached(root, nTakeChildLevelOnly, FCallback);
            return;
        }

        Enum_Calculate(root, nTakeChildLevelOnly, FCallback);
    }

    /// <summary>
    /// Computes the enumeration while holding read locks on both dictionaries; exceptions from the
    /// callback are logged as foreign and do not stop the loop.
    /// </summary>
    private void Enum_Calculate(KeyPathComponents root, int nTakeChildLevelOnly, [NotNull] Action<KeyPathComponents, object> FCallback)
    {
        var nKeyLevel = root.Components.Count;
        // Example: a root with 3 components and nTakeChildLevelOnly 2 accepts only 5-component
        // keys; with 0 the value is -1 and the depth test is skipped.
        var nMatchKeyLevel = nTakeChildLevelOnly != 0 ? nKeyLevel + nTakeChildLevelOnly : -1;

        myLockDiffToStream.EnterReadLock(OptionLockTimeout);
        try
        {
          try
          {
            myLockEntriesInStream.EnterReadLock(OptionLockTimeout);
            try
            {
              // Without a diff the loaded entries are already the effective state and can be
              // reported directly.
              if (myDiffToStream == null)
              {
                // An empty root at all depths needs no filtering, so every loaded pair goes
                // straight to the callback.
                if (nKeyLevel == 0 && nTakeChildLevelOnly == 0)
                {
                  foreach (var pair in myEntriesInStream)
                  try
                  {
                    FCallback(pair.Key, pair.Value);
                  }
                  catch (Exception exc)
                  {
                    myLogger.LogForeignException(exc);
                  }
                }
                else
                  foreach (var pair in myEntriesInStream)
                  try
                  {
                    // A key is reported only if it has the required depth (when one is set) and
                    // starts with root.
                    if (nTakeChildLevelOnly != 0 && pair.Key.Components.Count != nMatchKeyLevel || !pair.Key.StartsWith(root))
                      continue;
                    try
                    {
                      FCallback(pair.Key, pair.Value);
                    }
                    catch (Exception exc)
                    {
                      myLogger.LogForeignException(exc);
                    }
                  }
                  catch (Exception exc)
                  {
                    myLogger.LogAlgorithmError(exc);
                  }
                return;
              }

              #region Enum_Calculate part 2

              // First pass: loaded keys, each with its diff value substituted when the diff has
              // that key.
              foreach (var pair in myEntriesInStream)
                try
                {
                  if (nTakeChildLevelOnly != 0 && pair.Key.Components.Count != nMatchKeyLevel || !pair.Key.StartsWith(root))
                    continue;
                  object valueMerged;
                  var valueHasMerged = myDiffToStream.TryGetValue(pair.Key, out valueMerged) ? valueMerged : pair.Value;
                  // A tombstone in the diff hides the loaded entry, so erased keys are not
                  // reported.
                  if (valueHasMerged == null)
                    continue;
                  try
                  {
                    FCallback(pair.Key, valueHasMerged);
                  }
                  catch (Exception exc)
                  {
                    myLogger.LogForeignException(exc);
                  }
                }
                catch (Exception exc)
                {
                  myLogger.LogAlgorithmError(exc);
                }

              // Second pass: keys that exist only in the diff, that is, newly added since the last
              // load or save.
              foreach (var pair in myDiffToStream)
                try
                {
                  if (nTakeChildLevelOnly != 0 && pair.Key.Components.Count != nMatchKeyLevel || !pair.Key.StartsWith(root))
                    continue;
                  // Keys present in the loaded entries were already handled by the first pass;
                  // skipping them avoids reporting a key twice.
                  if (myEntriesInStream.ContainsKey(pair.Key))
                    continue;
                  // A tombstone for a key that was never loaded has nothing to hide and is not
                  // reported.
                  if (pair.Value == null)
                    continue;
                    try
                    {
                      FCallback(pair.Key, pair.Value);
                    }
                    catch (Exception exc)
                    {
                      myLogger.LogForeignException(exc);
                    }
                }
                catch (Exception exc)
                {
                  myLogger.LogAlgorithmError(exc);
                }

              #endregion
            }
            finally
            {
              myLockEntriesInStream.ExitReadLock();
            }
          }
          catch (Exception exc)
          {
            myLogger.LogAlgorithmError(exc);
          }
        }
        finally
        {
          myLockDiffToStream.ExitReadLock();
        }
    }

    /// <summary>
    /// Guards the trie structure itself; it is held only for lookups and inserts, never while an
    /// enumeration is built.
    /// </summary>
    private SpinWaitLock myLockCacheChildLevel2Enumerations;

    /// <summary>
    /// Cache of depth-2 enumeration results keyed by the root's component path; cleared through
    /// OnResetCacheChildLevel2Enumerations.
    /// </summary>
    [NotNull]
    private readonly SimpleTrie<KeyPathComponent, ChildLevel2Enumeration> myCacheChildLevel2Enumerations = new SimpleTrie<KeyPathComponent, ChildLevel2Enumeration>();

    /// <summary>
    /// Returns the cached depth-2 enumeration for root, building it once with Enum_Calculate when
    /// absent; concurrent first callers for the same root wait on the slot's Lock rather than
    /// computing twice.
    /// </summary>
    private void Enum_Level2Cached(KeyPathComponents root, int nTakeChildLevelOnly, Action<KeyPathComponents, object> FCallback)
    {
        myLockCacheChildLevel2Enumerations.Enter();
        ChildLevel2Enumeration enumeration;
        KeyPathComponent[] key;
        try
        {
            // Gets or creates the slot for this root under the trie lock; the root's components
            // are copied to an array so later changes to the caller's list do not alter the trie
            // key.
            if (!myCacheChildLevel2Enumerations.TryGetValue(root.Components, out enumeration))
            {
                var list = root.Components.ToArray();
                key = list;

                myCacheChildLevel2Enumerations.SetValue(list, enumeration = new ChildLevel2Enumeration());
            }
        }
        finally
        {
            myLockCacheChildLevel2Enumerations.Exit();
        }

        // Lock-free fast path: a published array is immutable and can be replayed without taking
        // the slot lock.
        var result = enumeration.Enumeration;
        if (result != null)
        {
            Enum_Level2Cached_ReturnCachedValue(FCallback, result);
            return;
        }

        // The slot lock serializes construction so only one thread runs Enum_Calculate for this
        // root.
        enumeration.Lock.Enter();
        try
        {
            // Re-checked under the lock because another thread may have finished the build while
            // this one waited.
            if (enumeration.Enumeration == null)
            {
                var calculated = new List<KeyValuePair<KeyPathComponents, object>>();
                Enum_Calculate(root, nTakeChildLevelOnly, (subkey, subvalue) =>
                {
                    calculated.Add(new KeyValuePair<KeyPathComponents, object>(subkey, subvalue));
                });
                // The array is assigned only after it is fully built, so lock-free readers never
                // see a partial result.
                enumeration.Enumeration = calculated.ToArray();
            }

            Enum_Level2Cached_ReturnCachedValue(FCallback, enumeration.Enumeration);
        }
        finally
        {
            enumeration.Lock.Exit();
        }
    }

    /// <summary>
    /// Replays a cached array in its stored order; unlike Enum_Calculate, an exception from the
    /// callback propagates to the caller.
    /// </summary>
    private static void Enum_Level2Cached_ReturnCachedValue(Action<KeyPathComponents, object> fCallback, KeyValuePair<KeyPathComponents, object>[] cachedvalue)
    {
        for (int i = 0; i < cachedvalue.Length; i++)
        {
            var pair = cachedvalue[i];
            fCallback(pair.Key, pair.Value);
        }
    }

    /// <summary>
    /// Erases every key under root by dropping diff-only additions and writing tombstones for
    /// loaded keys, then raises one change event listing all affected keys.
    /// </summary>
    void ISettingsStorage.EraseSubtree(KeyPathComponents root, [CanBeNull] ISettingsStorageTransactionContext transaction)
    {
        if (transaction != null)
        {
          ((ISettingsStorage) transaction.GetTransactionData<TransactionData>(this).InTransactionStorage).EraseSubtree(root, null);
          return;
        }

        if (root.Components == null)
        {
          myLogger.LogAssertion(new InvalidOperationException("Root path components must not be NULL."));
          root.Components = new List<KeyPathComponent>();
        }

        var keysChanged = new FrugalLocalList<KeyPathComponents>();
        // Upgradeable on the diff and read on the entries; the diff lock is upgraded to write only
        // when something is actually removed or tombstoned.
        myLockDiffToStream.EnterUpgradeableReadLock(OptionLockTimeout);
        try
        {
          myLockEntriesInStream.EnterReadLock(OptionLockTimeout);
          try
          {
              // locks are ready here
              bool diffToStreamLockUpgraded = false;
              try
              {
              // With no diff and no loaded entries there is nothing to erase and keysChanged stays
              // empty, so FireChange returns without doing anything.
              if (myDiffToStream != null || myEntriesInStream.Count > 0)
              {
                  var keysExistingInStreamChanged = new FrugalLocalList<KeyPathComponents>();
                if (myDiffToStream != null)
                {
                  // Collects non-null diff entries under root whose keys were never loaded; they
                  // can be removed outright because no loaded value remains visible behind them.
                  foreach (var pair in myDiffToStream)
                    if (pair.Value != null)
                      if (pair.Key.StartsWith(root) && !myEntriesInStream.ContainsKey(pair.Key))
                        keysExistingInStreamChanged.Add(pair.Key);
                  // Remove in-transaction entries, batch removal from diff
                  if (keysExistingInStreamChanged.Count > 0)
                  {
                    myLockDiffToStream.EnterWriteLock(OptionLockTimeout);
                    diffToStreamLockUpgraded = true;
                    // The collected keys are a subset of the diff's keys, so equal counts mean
                    // every diff entry goes and the whole dictionary can be dropped.
                    if (myDiffToStream.Count == keysExistingInStreamChanged.Count)
                      myDiffToStream = null;
                    else
                      for (int i = 0; i < keysExistingInStreamChanged.Count; i++)
                        myDiffToStream.Remove(keysExistingInStreamChanged[i]);
                  }
                }
                // The removed diff-only keys are the first part of the change set; loaded keys
                // that get tombstones are added below.
                keysChanged = keysExistingInStreamChanged;
                // Remove from-stream entries; the value null in diff effectivel cancels out the from-stream value;
                // zero-origins diff would not contain the colliding key, but the entry from-stream would.
                foreach (KeyPathComponents key in myEntriesInStream.Keys)
                {
                  // Loaded keys outside the subtree are kept.
                  if (!key.StartsWith(root))
                    continue;
                  object oldValue;
                  // A key that already has a tombstone is already erased and is neither rewritten
                  // nor reported again.
                  if (myDiffToStream != null && myDiffToStream.TryGetValue(key, out oldValue) && oldValue == null)
                    continue;
                  // The upgrade happens at most once, and only if no earlier step already took the
                  // write lock.
                  if (!diffToStreamLockUpgraded)
                  {
                    myLockDiffToStream.EnterWriteLock();
                    diffToStreamLockUpgraded = true;
                  }
                  if (myDiffToStream == null)
                    myDiffToStream = new Dictionary<KeyPathComponents, object>();
                  // The tombstone hides the loaded value until Save removes the key from the
                  // entries through CommitDiffToStream.
                  myDiffToStream[key] = null;
                  keysChanged.Add(key);
                }
              }
              }
              finally
              {
                  // The write lock is released before the surrounding read and upgradeable locks,
                  // the reverse of the order in which they were taken.
                  if (diffToStreamLockUpgraded)
                      myLockDiffToStream.ExitWriteLock();
              }
          }
          finally
          {
            myLockEntriesInStream.ExitReadLock();
          }
        }
        catch (Exception exc)
        {
          myLogger.LogAlgorithmError(exc);
        }
        finally
        {
          myLockDiffToStream.ExitUpgradeableReadLock();
        }

      // Fired outside all locks; an empty change set does nothing, so erasing an empty subtree
      // does not mark the storage dirty.
      FireChange(new SettingsStorageChangeArgs(keysChanged), true);
    }

    /// <summary>
    /// Subscribes FOnChange for as long as lifetime lives; with a transaction the handler goes to
    /// that transaction's storage instead.
    /// </summary>
    void ISettingsStorage.AdviseChange(Lifetime lifetime, Action<SettingsStorageChangeArgs> FOnChange, ISettingsStorageTransactionContext transaction)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (FOnChange == null)
        throw new ArgumentNullException("FOnChange");

      if (transaction != null)
      {
        ((ISettingsStorage) transaction.GetTransactionData<TransactionData>(this).InTransactionStorage).AdviseChange(lifetime, FOnChange, null);
        return;
      }

      // The first action adds the handler when the bracket opens and the second removes it when
      // the lifetime ends, so no subscription outlives its lifetime.
      lifetime.AddBracket(
        () =>
          {
            myLockChangeSinksWrite.Enter();
            try
            {
              // The field is replaced by a new array rather than changed in place, so a FireChange
              // already looping over the old array is unaffected.
              myChangeSinks = myChangeSinks.Add(FOnChange);
            }
            finally
            {
              myLockChangeSinksWrite.Exit();
            }
          },
        () =>
          {
            myLockChangeSinksWrite.Enter();
            try
            {
              myChangeSinks = myChangeSinks.Remove(FOnChange);
            }
            finally
            {
              myLockChangeSinksWrite.Exit();
            }
          }
        );
    }

    /// <summary>
    /// Every attach creates a new TransactionData, and with it a new in-transaction storage seeded
    /// from the current effective state.
    /// </summary>
    ISettingsStorageTransactionData ISettingsStorage.AttachToTransaction(Lifetime lifetime, ISettingsStorageTransactionContext transactionToAttach, ISettingsStorageTransactionContext transactionOuter)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (transactionToAttach == null)
        throw new ArgumentNullException("transactionToAttach");

      return new TransactionData(lifetime, this, transactionOuter);
    }

    /// <summary>
    /// Ties a transaction to a private SettingsStorageFlat that is written during the transaction
    /// and merged into the outer storage on commit.
    /// </summary>
    private class TransactionData : ISettingsStorageTransactionData
    {
      private readonly Lifetime myLifetime;
      private readonly TransactionData myTransactionDataOuter;

      [NotNull]
      public readonly SettingsStorageFlat InTransactionStorage;
      [NotNull]
      public readonly SettingsStorageFlat OuterTransactionStorage;
      [NotNull]
      public readonly SettingsStorageFlat OutOfTransactionStorage;

      public TransactionData([NotNull] Lifetime lifetime, [NotNull] SettingsStorageFlat storageOutOfTransaction, [CanBeNull] ISettingsStorageTransactionContext transactionOuter)
      {
        if (lifetime == null)
          throw new ArgumentNullException("lifetime");
        if (storageOutOfTransaction == null)
          throw new ArgumentNullException("storageOutOfTransaction");

        lifetime.AssertIsAlive();

        myLifetime = lifetime;
        // For a nested transaction the outer transaction's data is looked up, so the new storage
        // builds on the outer transaction's storage rather than the real one.
        myTransactionDataOuter = transactionOuter != null ? transactionOuter.GetTransactionData<TransactionData>(storageOutOfTransaction) : null;
        OuterTransactionStorage = myTransactionDataOuter != null ? myTransactionDataOuter.InTransactionStorage : storageOutOfTransaction;
        OutOfTransactionStorage = storageOutOfTransaction;
        // The in-transaction storage shares the logger but has its own locks, sinks, cache and
        // dirty flag.
        InTransactionStorage = new SettingsStorageFlat(OuterTransactionStorage.myName + "/Transaction", storageOutOfTransaction.myLogger);
        // Seeds the new storage with the outer storage's effective state: loaded entries copied,
        // then the outer diff applied with tombstones removing keys.
        using (OuterTransactionStorage.myLockDiffToStream.UsingReadLock(OptionLockTimeout))
        {
          using (OuterTransactionStorage.myLockEntriesInStream.UsingReadLock(OptionLockTimeout))
          {
            // Add all in-memory pairs without checking for existing ones first. InTransactionStorage is empty yet, the state of its diff does not matter.
            InTransactionStorage.myEntriesInStream.AddRange(OuterTransactionStorage.myEntriesInStream);
          }

          // Apply OuterTransactionStorage diff onto InTransactionStorage memory
          SettingsStorageFlat.CommitDiffToStream(InTransactionStorage.myEntriesInStream, OuterTransactionStorage.myDiffToStream);
        }
      }

      #region ISettingsStorageTransactionData

      ISettingsStorage ISettingsStorageTransactionData.Storage
      {
        get { return OutOfTransactionStorage; }
      }
      /// <summary>
      /// Publishes the transaction's diff to the outer storage as ordinary pending changes, keeping
      /// only values that differ there, then folds the diff into the transaction's own entries so
      /// later commits start from the committed state.
      /// </summary>
      void ISettingsStorageTransactionData.Commit()
      {
        // Both this transaction and any outer one must still be alive, so nothing is committed
        // into a storage whose transaction has already ended.
        myLifetime.AssertIsAlive();
        if (myTransactionDataOuter != null)
          myTransactionDataOuter.myLifetime.AssertIsAlive();

        var changedKeys = new List<KeyPathComponents>();
        // The outer diff write lock is held across SetBatchWithDiffWriteLocked, which requires its
        // caller to hold it.
        using (OuterTransactionStorage.myLockDiffToStream.UsingWriteLock(OptionLockTimeout))
          using (InTransactionStorage.myLockDiffToStream.UsingUpgradeableReadLock(OptionLockTimeout))
          {
            var diffToOuter = InTransactionStorage.myDiffToStream;
            if (diffToOuter != null)
            {
              // Adds each transaction value that differs from the outer storage's effective value
              // to the outer diff, collecting the changed keys.
              OuterTransactionStorage.SetBatchWithDiffWriteLocked(diffToOuter, changedKeys);
              using (InTransactionStorage.myLockDiffToStream.UsingWriteLock(OptionLockTimeout))
              using (InTransactionStorage.myLockEntriesInStream.UsingWriteLock(OptionLockTimeout))
              {
                // The transaction's values now match its effective view, so its diff can be folded
                // and cleared without raising an event on this storage.
                SettingsStorageFlat.CommitDiffToStream(InTransactionStorage.myEntriesInStream, InTransactionStorage.myDiffToStream);
                InTransactionStorage.myDiffToStream = null;
              }
            }
          }
        
        if (!CollectionUtil.IsEmpty(changedKeys))
        {
          // Sorting gives subscribers the changed keys in a deterministic order.
          changedKeys.Sort();
          var keys = new FrugalLocalList<KeyPathComponents>();
          foreach (KeyPathComponents key in changedKeys)
            keys.Add(key);
          // Fired on the outer storage with dirty marking, so the commit counts as an unsaved edit
          // there.
          OuterTransactionStorage.FireChange(new SettingsStorageChangeArgs(keys), true);
        }
      }
      /// <summary>
      /// Throws away the transaction's pending diff and reports the keys it contained, since their
      /// effective values fall back to the seeded snapshot.
      /// </summary>
      void ISettingsStorageTransactionData.Revert()
      {
        var keys = new FrugalLocalList<KeyPathComponents>();
        using (InTransactionStorage.myLockDiffToStream.UsingWriteLock(OptionLockTimeout))
        {
          if (!InTransactionStorage.myDiffToStream.IsNullOrEmpty())
          {
            foreach (var pair in InTransactionStorage.myDiffToStream)
              keys.Add(pair.Key);
          }
          InTransactionStorage.myDiffToStream = null;
        }
        // The event is raised on the transaction's own storage, where the values changed; the
        // outer storage was never touched.
        InTransactionStorage.FireChange(new SettingsStorageChangeArgs(keys), true);
      }

      /// <summary>Returns a string that represents the current object.</summary>
      /// <returns>A string that represents the current object.</returns>
      public override string ToString()
      {
        return OutOfTransactionStorage.GetType().Name
          + "(" + StringUtil.QuoteIfNeeded(OutOfTransactionStorage.myName) + ")"
          + "/TransactionData";
      }

      #endregion
    }

    #endregion


    #region ISettingsStorageSerializable implementation

    string ISettingsStorageSerializationCommon.Name
    { get { return myName; } }
    /// <summary>
    /// Replaces or merges the loaded entries with those returned by FReadEntries, under the
    /// serialization lock, then reports the changed keys without marking the storage dirty.
    /// </summary>
    void ISettingsStorageEntriesSerialization.Load(SettingsStorageLoadFlag flag, [NotNull] Func<Dictionary<string, object>> FReadEntries)
    {
      if (FReadEntries == null)
        throw new ArgumentNullException("FReadEntries");

      Trace("Loading storage entries for {0}.", flag);

      List<KeyPathComponents> keysChanged = null;
      // Held for the whole read and merge, so FReadEntries is never called concurrently with a
      // Save.
      lock (myLockSerialization)
      {
        Dictionary<string, object> loaded;
        // A failing reader is logged as an outside-data problem and leaves the storage unchanged.
        try
        {
          loaded = FReadEntries();
        }
        catch (Exception exc)
        {
          myLogger.LogOuterDataException(exc);
          return;
        }
        if (loaded == null)
        {
          myLogger.LogAlgorithmError(new InvalidOperationException("The read-entries function passed into storage serialization loader function failed to yield a valid dictionary."));
          return;
        }
        try
        {
          using (myLockEntriesInStream.UsingWriteLock(OptionLockTimeout))
          {
            // The pending diff is not cleared by either branch, so unsaved edits keep overriding
            // the newly loaded values.
            switch (flag)
            {
              // Default content replaces the loaded entries wholesale; keysChanged stays null, so
              // this branch raises no change event.
              case SettingsStorageLoadFlag.LoadDefaultContent:
                myEntriesInStream.Clear();
                using (myLockDiffToStream.UsingWriteLock(OptionLockTimeout))
                  foreach (var entry in loaded)
                  {
                    if (entry.Value == null)
                    {
                      var exc = new InvalidOperationException("Loaded entries returned by the read-entries function passed into storage serialization loader function must not have NULL values.");
                      myLogger.LogOuterDataException(exc);
                      continue;
                    }
                    // Null values are logged and skipped, keeping the rule that loaded entries
                    // never hold null.
                    myEntriesInStream[KeyPathComponents.ParseInterned(entry.Key, myInterned)] = entry.Value;
                  }
                break;
              default:
                // Capacity covers the worst case in which every old key is removed and every
                // loaded key is added.
                keysChanged = new List<KeyPathComponents>(loaded.Count + myEntriesInStream.Count);
                var enumeratedLoaded = new Dictionary<KeyPathComponents, object>();
                foreach (var entry in loaded)
                  enumeratedLoaded[KeyPathComponents.Parse(entry.Key)] = entry.Value;
                // Old keys absent from the new data are removed and reported as changed.
                foreach (KeyPathComponents key in myEntriesInStream.Keys)
                  if (!enumeratedLoaded.ContainsKey(key))
                    keysChanged.Add(key);
                foreach (KeyPathComponents key in keysChanged)
                  myEntriesInStream.Remove(key);
                using (myLockDiffToStream.UsingWriteLock(OptionLockTimeout))
                  foreach (var entry in enumeratedLoaded)
                  {
                    if (entry.Value == null)
                    {
                      var exc = new InvalidOperationException("Loaded entries returned by the read-entries function passed into storage serialization loader function must not have NULL values.");
                      myLogger.LogOuterDataException(exc);
                      continue;
                    }
                    object old;
                    // A key whose value equals the current one is neither rewritten nor reported,
                    // so reloading identical data raises no event.
                    if (myEntriesInStream.TryGetValue(entry.Key, out old) && SettingsStorageHelpers.ValueEquals(old, entry.Value))
                      continue;
                    var keyInterned = entry.Key.Intern(myInterned);
                    myEntriesInStream[keyInterned] = entry.Value;
                    keysChanged.Add(keyInterned);
                  }
                break;
            }
          }
        }
        catch (Exception exc)
        {
          myLogger.LogAlgorithmError(exc);
        }
      }

      // The notification is raised after the serialization lock is released, so handlers can call
      // Load or Save without deadlock.
      try
      {
        if (keysChanged != null && keysChanged.Count > 0)
        {
            Trace("Load completed, {0} keys changed (e.g. {1}).", keysChanged.Count, keysChanged.Take(3).AggregateString(", "));
            var keys = new FrugalLocalList<KeyPathComponents>();
            foreach (KeyPathComponents key in keysChanged)
                keys.Add(key);
            // Passing false keeps the dirty flag as it was, because loaded data matches the
            // backend.
            FireChange(new SettingsStorageChangeArgs(keys), false);
        }
        else
          Trace("Load completed, no changes applied.");
      }
      catch (Exception exc)
      {
        myLogger.LogAlgorithmError(exc);
      }
    }
    /// <summary>
    /// Merges the diff into the loaded entries, passes the merged state to FSave with keys rendered
    /// as strings, and rolls everything back if the save does not report success.
    /// </summary>
    void ISettingsStorageEntriesSerialization.Save(Func<Dictionary<string, object>, bool> FSave)
    {
      try
      {
          lock (myLockSerialization)
          using (myLockEntriesInStream.UsingUpgradeableReadLock(OptionLockTimeout))
          {
            Dictionary<KeyPathComponents, object> diff;
            ChunkList<KeyValuePair<KeyPathComponents, object>> entriesBackup;
            // The diff is detached and nulled while both write locks are held, so writes made
            // during FSave land in a fresh diff.
            using (myLockDiffToStream.UsingWriteLock(OptionLockTimeout))
            using (myLockEntriesInStream.UsingWriteLock(OptionLockTimeout))
            {
              diff = myDiffToStream;
              myDiffToStream = null;
              // Snapshot of the entries before the merge, used to restore them if saving fails.
              entriesBackup = new ChunkList<KeyValuePair<KeyPathComponents, object>>(myEntriesInStream);
              CommitDiffToStream(myEntriesInStream, diff);
              Trace("Saving: combining {0} diff entries with {1} from-stream entries, {2} entries after merge.",
                diff != null ? diff.Count : 0,
                entriesBackup.Count,
                myEntriesInStream.Count);
            }

            // FSave runs while only the upgradeable entries lock is held, so readers and new diff
            // writes can proceed; its exceptions are caught and logged as foreign.
            if (myLogger.CatchAsForeignException(() =>
              // Callback from the storage into the backend!
              FSave(myEntriesInStream.ToDictionary(pair => pair.Key.RenderToStringSlow(true), pair => pair.Value))))
            {
              Trace("Save completed OK.");
              // The flag is set false first, then true again only if new edits arrived in a fresh
              // diff during FSave.
              myIsDirty.Value = false;
              myIsDirty.Value = myDiffToStream != null;
            }
            else
            {
              // Handle save failed: put data back (and also _diff_ back...).
              using (myLockDiffToStream.UsingWriteLock(OptionLockTimeout))
              using (myLockEntriesInStream.UsingWriteLock(OptionLockTimeout))
              {
                // Failure restores the pre-merge entries and the detached diff, with values
                // written during FSave overriding older diff values for the same key.
                Trace("Save failed, unmerging diff and from-stream entries back ({0} new diff entries written during write time).", myDiffToStream != null ? myDiffToStream.Count : 0);
                myEntriesInStream.Clear();
                myEntriesInStream.AddRange(entriesBackup);

                // If there was no detached diff, any diff created during FSave is simply kept as
                // it is.
                if (diff != null)
                {
                  if (myDiffToStream != null)
                    foreach (var pair in myDiffToStream)
                      diff[pair.Key] = pair.Value;
                  myDiffToStream = diff;
                }
              }
            }
          }
      }
      catch (Exception exc)
      {
          myLogger.LogAlgorithmError(exc);
      }
    }

    /// <summary>
    /// Returns a new string-keyed dictionary built from the pending diff, including tombstones as
    /// null values; changes to it do not reach the storage.
    /// </summary>
    Dictionary<string, object> ISettingsStorageSerializationCommon.GetInMemoryChangesDiffCopy()
    {
      Dictionary<string, object> result;
      using (myLockDiffToStream.UsingReadLock(OptionLockTimeout))
        result = myDiffToStream != null
          ? new Dictionary<string, object>().AddRangeFluent(myDiffToStream.Select(pair => new KeyValuePair<string, object>(pair.Key.RenderToStringSlow(true), pair.Value)))
          : new Dictionary<string, object>();
      return result;
    }

    IProperty<bool> ISettingsStorageSerializationCommon.IsDirty
    {
      get { return myIsDirty; }
    }
    /// <summary>
    /// Returns null when pending changes exist, because tombstones may or may not empty the
    /// storage; otherwise it reports whether the loaded entries are empty.
    /// </summary>
    bool? ISettingsStorageSerializationCommon.IsEmpty
    {
      get
      {
        using (myLockDiffToStream.UsingReadLock(OptionLockTimeout))
        {
          if (myDiffToStream != null && myDiffToStream.Count != 0)
            return null;
          using (myLockEntriesInStream.UsingReadLock(OptionLockTimeout))
            return myEntriesInStream.IsEmpty();
        }
      }
    }

    #endregion


    #region Helpers

    /// <summary>
    /// Formats and logs only when SettingsStorageHelpers.OptionTrace is on, so trace arguments are
    /// never formatted when tracing is off.
    /// </summary>
    [StringFormatMethod("message")]
    private void Trace(string message, params object[] args)
    {
      if (SettingsStorageHelpers.OptionTrace)
        myLogger.LogMessage(string.Format("[SettingsStorage({1})/Core] {0}", string.Format(message, args), StringUtil.QuoteIfNeeded(myName)));
    }

    /// <summary>
    /// Calls every change sink with args, logging rather than propagating handler exceptions, then
    /// optionally marks the storage dirty; an empty change set does nothing.
    /// </summary>
    private void FireChange([NotNull] SettingsStorageChangeArgs args, bool isGettingDirty)
    {
      if (args.Keys.Count == 0)
        return;
      try
      {
        // The field is read once when the loop starts, so subscriptions added or removed by a
        // handler take effect from the next event.
        foreach (var sink in myChangeSinks)
        {
          try
          {
            sink(args);
          }
          catch (Exception exc)
          {
            myLogger.LogForeignException(exc);
          }
        }
        // Dirty is set only after all sinks have run, so handlers still see the previous dirty
        // value.
        if (isGettingDirty && !CollectionUtil.IsEmpty(args.Keys))
          myIsDirty.Value = true;
      }
      catch (Exception exc)
      {
        myLogger.LogAlgorithmError(exc);
      }
    }

    /// <summary>
    /// Applies a diff to a dictionary in place; a null diff leaves main unchanged.
    /// </summary>
    private static void CommitDiffToStream([NotNull] Dictionary<KeyPathComponents, object> main, [CanBeNull] Dictionary<KeyPathComponents, object> diff)
    {
      if (main == null)
        throw new ArgumentNullException("main");
      if (diff == null)
        return;
      // Example: main {A=1, B=2} with diff {A=null, C=3} becomes {B=2, C=3}, because a tombstone
      // deletes the key and any other value overwrites or adds it.
      foreach (var pair in diff)
      {
        if (pair.Value == null)  // N.B.
          main.Remove(pair.Key);
        else
          main[pair.Key] = pair.Value;
      }
    }

    /// <summary>
    /// Batch form of Set for Commit; the caller must already hold this storage's diff write lock,
    /// and each differing key is interned, stored and appended to keysChanged.
    /// </summary>
    private void SetBatchWithDiffWriteLocked([NotNull] ICollection<KeyValuePair<KeyPathComponents, object>> items, [NotNull] List<KeyPathComponents> keysChanged)
    {
      if (items == null)
        throw new ArgumentNullException("items");

        using (myLockEntriesInStream.UsingReadLock(OptionLockTimeout))
          foreach (var entry in items)
          {
            try
            {
              object old;
              // The effective old value is the diff value when the diff has the key, otherwise the
              // loaded value, as in Set.
              if (myDiffToStream == null || !myDiffToStream.TryGetValue(entry.Key, out old))
                myEntriesInStream.TryGetValue(entry.Key, out old);
              if (!SettingsStorageHelpers.ValueEquals(entry.Value, old))
              {
                if (myDiffToStream == null)
                  myDiffToStream = new Dictionary<KeyPathComponents, object>();
                KeyPathComponents key = entry.Key.Intern(myInterned);
                myDiffToStream[key] = entry.Value;
                keysChanged.Add(key);
              }
            }
            catch (Exception exc)
            {
              // A failing item is logged and skipped, so the rest of the batch is still applied.
              myLogger.LogAlgorithmError(exc);
            }
          }
    }

    /// <summary>Returns a string that represents the current object.</summary>
    /// <returns>A string that represents the current object.</returns>
    public override string ToString()
    {
      return GetType().Name + "(" + StringUtil.QuoteIfNeeded(myName) + ")";
    }

    #endregion
  }
}
