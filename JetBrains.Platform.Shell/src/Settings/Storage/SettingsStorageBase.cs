/*
 * Keeps a string-keyed settings store in two layers: entries as last loaded from or saved to a
 * stream, and an in-memory diff of pending changes in which a null value marks a deletion. Reads
 * check the diff first and fall back to the stream entries. Writes made outside a transaction go
 * into the diff only when the effective value differs, then notify subscribers and mark the
 * storage dirty. Load reconciles the stream entries with data from a reader callback, and Save
 * merges the diff into them before handing them to a writer callback, restoring both layers if the
 * write fails. A transaction works on a nested instance seeded with the outer storage's merged
 * view, and Commit pushes that instance's diff into the outer diff.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.dataStructures;
using JetBrains.Util.DataStructures;

namespace JetBrains.Application.Settings.Storage
{
  /// <summary>
  /// One instance serves both the runtime storage and serialization interfaces; transaction
  /// workspaces are also instances of this class.
  /// </summary>
  public class SettingsStorageBase : ISettingsStorageSerializable, ISettingsStorage, ISettingsStorageEntriesSerialization, ISettingsStorageSerializationCommon
  {
    /// <summary>
    /// The name must be non-empty; it appears in trace output and, with a suffix, in the names of
    /// nested transaction storages.
    /// </summary>
    public SettingsStorageBase([NotNull] Lifetime lifetime, [NotNull] string name, [NotNull] ILogger logger)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (logger == null) throw new ArgumentNullException("logger");
      if (name.IsEmpty()) throw new ArgumentNullException("name");

      myName = name;
      myLogger = logger;

      lifetime.AddBracket(() => Trace("Created"), () => Trace("Terminated"));

      myIsDirty = new Property<bool>(
        lifetime, "IsDirty", false, fireWithSameValue: true, logger: logger);
    }

    #region ISettingsStorageEntriesSerialization

    /// <summary>
    /// Both the read callback and the merge run under the serialization lock, so a load never
    /// interleaves with a save. The diff is left untouched, so pending in-memory changes still
    /// override loaded values on Get.
    /// </summary>
    void ISettingsStorageEntriesSerialization.Load(SettingsStorageLoadFlag flag, [NotNull] Func<Dictionary<string, object>> FReadEntries)
    {
      if (FReadEntries == null) throw new ArgumentNullException("FReadEntries");
      Trace("Loading storage entries for {0}.", flag);

      List<string> keysChanged;
      Dictionary<string, object> entriesLoaded;
      lock (myLockSerialization)
      {
        // An exception thrown by the reader is not caught here and leaves Load with nothing
        // changed.
        entriesLoaded = FReadEntries();
        keysChanged = new List<string>();

        try
        {
          using (myLockEntriesInStream.UsingWriteLock(OptionLockTimeout))
            if (flag == SettingsStorageLoadFlag.Full)
            {
              // A full load replaces everything but never adds to keysChanged, so it raises no
              // change event.
              myEntriesInStream.Clear();
              foreach (var entry in entriesLoaded)
                myEntriesInStream[entry.Key] = entry.Value;
            }
            else
            {
              // An incremental load collects the vanished keys before removing them, because a
              // dictionary cannot be changed while its keys are being enumerated. Example: stream
              // {a:1, b:2} and loaded {b:3, c:4} remove a, update b and add c, so keysChanged is
              // [a, b, c].
              foreach (string keyInMemory in myEntriesInStream.Keys)
                if (!entriesLoaded.ContainsKey(keyInMemory))
                  keysChanged.Add(keyInMemory);
              foreach (string key in keysChanged)
                myEntriesInStream.Remove(key);
              foreach (var entry in entriesLoaded)
              {
                object currentValue;
                if (!myEntriesInStream.TryGetValue(entry.Key, out currentValue) || !SettingsStorageHelpers.ValueEquals(currentValue, entry.Value))
                {
                  myEntriesInStream[entry.Key] = entry.Value;
                  keysChanged.Add(entry.Key);
                }
              }
            }
        }
        catch (Exception e)
        {
          // Keys collected before the failure are still reported below.
          myLogger.LogAlgorithmError(e);
        }
      }

      // Events are raised outside the serialization lock and do not mark the storage dirty,
      // because loaded data already matches the stream.
      try
      {
        if (keysChanged.Count > 0)
        {
          Trace("Load completed, {0} keys changed (e.g. {1}).", keysChanged.Count, keysChanged.Take(3).AggregateString());
          var keyPathChanged = new FrugalLocalList<KeyPathComponents>();
          foreach (string keyStr in keysChanged)
            keyPathChanged.Add(KeyPathComponents.Parse(keyStr));
          FireChange(new SettingsStorageChangeArgs(keyPathChanged), isGettingDirty: false);
        }
        else
          Trace("Load completed, no changes applied.");
      }
      catch (Exception e)
      {
        myLogger.LogAlgorithmError(e);
      }
    }

    /// <summary>
    /// Detaches the diff, merges it into the stream entries and passes the merged set to FSave. On
    /// failure, both layers are put back as they were, and changes made during the write are kept.
    /// </summary>
    void ISettingsStorageEntriesSerialization.Save([NotNull] Func<Dictionary<string, object>, bool> FSave)
    {
      try
      {
        Dictionary<string, object> diffToStream;
        ChunkList<KeyValuePair<string, object>> fromStreamEntriesCopy;
        bool saveSucceeded;

        lock (myLockSerialization)
        {
          using (myLockEntriesInStream.UsingUpgradeableReadLock(OptionLockTimeout))
          {
            using (myLockDiffToStream.UsingWriteLock(OptionLockTimeout))
            using (myLockEntriesInStream.UsingWriteLock(OptionLockTimeout))
            {
              diffToStream = myDiffToStream;
              myDiffToStream = null;

              // The pre-merge snapshot is what a failed save restores.
              fromStreamEntriesCopy = new ChunkList<KeyValuePair<string, object>>(myEntriesInStream);
              CommitDiffToStream(myEntriesInStream, diffToStream);
              Trace("Saving: combining {0} diff entries with {1} from-stream entries, {2} entries after merge.", diffToStream != null ? diffToStream.Count : 0, fromStreamEntriesCopy.Count, myEntriesInStream.Count);
            }

            // During the write only the upgradeable read lock on the entries is held. Other
            // threads can still Get, and Set starts a fresh diff because the old one was detached
            // above.
            saveSucceeded = myLogger.CatchAsForeignException(() => FSave(myEntriesInStream));

            if (saveSucceeded)
            {
              Trace("Save completed OK.");

              // normalize IsDirty status
              myIsDirty.Value = false;
              // Changes written by Set while FSave ran leave a new diff behind, and in that case
              // the storage ends up dirty again.
              myIsDirty.Value = myDiffToStream != null;
            }
            else
            {
              using (myLockDiffToStream.UsingWriteLock(OptionLockTimeout))
              using (myLockEntriesInStream.UsingWriteLock(OptionLockTimeout))
              {
                Trace("Save failed, unmerging diff and from-stream entries back ({0} new diff entries written during write time).", myDiffToStream != null ? myDiffToStream.Count : 0);

                // Restores the entries exactly as they were before the merge.
                myEntriesInStream.Clear();
                myEntriesInStream.AddRange(fromStreamEntriesCopy);

                if (diffToStream != null)
                {
                  // The detached diff is restored, and entries written during the save overlay it
                  // because they are newer. Example: detached {a:1} and new {a:2, b:3} give {a:2,
                  // b:3}. If nothing was detached, the new diff, if any, stays as it is.
                  if (myDiffToStream != null)
                    foreach (var entryDiff in myDiffToStream)
                      diffToStream[entryDiff.Key] = entryDiff.Value;
                  myDiffToStream = diffToStream;
                }
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        myLogger.LogAlgorithmError(e);
      }
    }

    /// <summary>
    /// Applies the diff onto main, where a null value deletes its key. Example: main {a:1, b:2}
    /// with diff {a:null, c:3} becomes {b:2, c:3}. A null diff is a no-op.
    /// </summary>
    private static void CommitDiffToStream([NotNull] IDictionary<string, object> main, [CanBeNull] IDictionary<string, object> diff)
    {
      if (main == null) throw new ArgumentNullException("main");
      if (diff == null) return;

      foreach (var diffEntry in diff)
      {
        if (diffEntry.Value == null)
          main.Remove(diffEntry.Key);
        else
          main[diffEntry.Key] = diffEntry.Value;
      }
    }

    #endregion
    #region ISettingsStorageSerializationCommon

    IProperty<bool> ISettingsStorageSerializationCommon.IsDirty
    {
      [DebuggerStepThrough]
      get
      {
        return myIsDirty;
      }
    }

    #endregion

    public string Name
    {
      get { return myName; }
    }

    /// <summary>
    /// Inside a transaction the read goes to the transaction's own storage. Otherwise a key found
    /// in the diff wins even when its value is null, which hides a deleted stream entry.
    /// </summary>
    [CanBeNull]
    private object Get([NotNull] string key, ISettingsStorageTransactionContext transaction)
    {
      if (key.IsEmpty()) throw new ArgumentNullException("key");

      if (transaction != null)
        return transaction.GetTransactionData<TransactionData>(this).InTransactionStorage.GetObsolete(key, null);

      object value = null;
      var lockOuter = myLockDiffToStream;

      // The unlocked null test only skips the lock when there is no diff. It is repeated under the
      // lock because Save may detach the diff in between.
      if (myDiffToStream != null)
      {
        lockOuter.EnterReadLock(OptionLockTimeoutMs);
        try
        {
          if (myDiffToStream != null && myDiffToStream.TryGetValue(key, out value))
            return value;
        }
        finally
        {
          lockOuter.ExitReadLock();
        }
      }

      // The diff lock has already been released, so the two locks are never held together here.
      lockOuter = myLockEntriesInStream;
      lockOuter.EnterReadLock(OptionLockTimeoutMs);
      try
      {
        myEntriesInStream.TryGetValue(key, out value);
      }
      finally
      {
        lockOuter.ExitReadLock();
      }
      return value;
    }

    /// <summary>
    /// Records a value only if it differs from the effective current value (diff first, then
    /// stream). Example: with stream {a:1}, Set(a,1) does nothing, while Set(a,2) stores {a:2} in
    /// the diff and fires an event.
    /// </summary>
    private void Set([NotNull] string key, [CanBeNull] object value, ISettingsStorageTransactionContext transaction)
    {
      if (key.IsEmpty()) throw new ArgumentNullException("key");

      if (transaction != null)
        transaction.GetTransactionData<TransactionData>(this).InTransactionStorage.SetObsolete(key, value, null);
      else
      {
        bool differenceDetected = false;

        // The upgradeable lock admits one holder at a time, so the comparison and the write are
        // atomic with respect to other Set calls.
        myLockDiffToStream.EnterUpgradeableReadLock(OptionLockTimeout);
        try
        {
          object valueCurrent;
          if (myDiffToStream == null || !myDiffToStream.TryGetValue(key, out valueCurrent))
            using (myLockEntriesInStream.UsingReadLock(OptionLockTimeout))
              valueCurrent = myEntriesInStream.TryGetValue(key);

          if (!SettingsStorageHelpers.ValueEquals(value, valueCurrent))
          {
            myLockDiffToStream.EnterWriteLock(OptionLockTimeout);
            try
            {
              if (myDiffToStream == null)
                myDiffToStream = new Dictionary<string, object>();
              myDiffToStream[key] = value;
            }
            finally
            {
              myLockDiffToStream.ExitWriteLock();
            }

            differenceDetected = true;
          }
        }
        finally
        {
          myLockDiffToStream.ExitUpgradeableReadLock();
        }

        // The event is fired after every lock is released; the locks refuse recursion, so a
        // handler that reads or writes this storage would otherwise fail.
        if (differenceDetected)
        {
          var keyPathChanged = new FrugalLocalList<KeyPathComponents>();
          keyPathChanged.Add(KeyPathComponents.Parse(key));
          FireChange(new SettingsStorageChangeArgs(keyPathChanged), isGettingDirty: true);
        }
      }
    }

    object ISettingsStorage.Get(KeyPathComponents key, ISettingsStorageTransactionContext transaction)
    {
      return Get(key.RenderToStringSlow(true), transaction);
    }

    void ISettingsStorage.Set(KeyPathComponents key, object value, ISettingsStorageTransactionContext transaction)
    {
      Set(key.RenderToStringSlow(true), value, transaction);
    }

    /// <summary>
    /// The caller must hold this storage's diff write lock, as Commit does. Works like Set for each
    /// item but fires no events; changed keys are appended for the caller to report. A failing item
    /// is logged and the rest still run.
    /// </summary>
    private void SetBatchWithDiffWriteLocked([NotNull] ICollection<KeyValuePair<string, object>> items, [NotNull] List<string> keysChanged)
    {
      if (items == null) throw new ArgumentNullException("items");
      if (keysChanged == null) throw new ArgumentNullException("keysChanged");

      using (myLockEntriesInStream.UsingReadLock(OptionLockTimeout))
        foreach (KeyValuePair<string, object> item in items)
          try
          {
            object valueCurrent;
            if (myDiffToStream == null || !myDiffToStream.TryGetValue(item.Key, out valueCurrent))
              myEntriesInStream.TryGetValue(item.Key, out valueCurrent);

            if (!SettingsStorageHelpers.ValueEquals(item.Value, valueCurrent))
            {
              if (myDiffToStream == null)
                myDiffToStream = new Dictionary<string, object>();
              myDiffToStream[item.Key] = item.Value;
              keysChanged.Add(item.Key);
            }
          }
          catch (Exception e)
          {
            myLogger.LogAlgorithmError(e);
          }
    }

    /// <summary>
    /// Matches keys by ordinal string prefix and returns a fresh list, so callers can use it after
    /// the locks are released. With a diff, keys whose effective value is null are dropped.
    /// Example: stream {p/a:1, p/b:2} with diff {p/b:null, p/c:3} and prefix p/ gives [p/a, p/c].
    /// </summary>
    private ICollection<string> EnumStringKeysCore([NotNull] string keyPrefix, ISettingsStorageTransactionContext transaction)
    {
      if (keyPrefix == null) throw new ArgumentNullException("keyPrefix");

      if (transaction != null)
        return transaction.GetTransactionData<TransactionData>(this).InTransactionStorage.EnumKeysObsolete(keyPrefix, null);

      using (myLockDiffToStream.UsingReadLock(OptionLockTimeout))
        using (myLockEntriesInStream.UsingReadLock(OptionLockTimeout))
        {
          if (myDiffToStream == null)
            return myEntriesInStream.Keys.Where(k => k.StartsWith(keyPrefix, StringComparison.Ordinal)).ToList();

          var merged = new Dictionary<string, object>();
          merged.AddRange(myEntriesInStream.Where(pair => pair.Key.StartsWith(keyPrefix, StringComparison.Ordinal)));
          foreach (var diff in myDiffToStream.Where(pair => pair.Key.StartsWith(keyPrefix, StringComparison.Ordinal)))
            merged[diff.Key] = diff.Value;
          return merged.Where(pair => pair.Value != null).Select(pair => pair.Key).ToList();
        }
    }

    /// <summary>
    /// Invalid arguments are logged as assertions and replaced with defaults rather than thrown.
    /// </summary>
    void ISettingsStorage.Enum(KeyPathComponents root, int nTakeChildLevelOnly, Action<KeyPathComponents, object> FCallback, ISettingsStorageTransactionContext transaction)
    {
      if (root.Components == null)
      {
        myLogger.LogAssertion(new InvalidOperationException("Root path components must not be NULL."));
        root.Components = new List<KeyPathComponent>();
      }
      if (nTakeChildLevelOnly < 0)
      {
        myLogger.LogAssertion(new ArgumentOutOfRangeException("nTakeChildLevelOnly", nTakeChildLevelOnly, "TakeChildLevelOnly must be nonnegative."));
        nTakeChildLevelOnly = 0;
      }

      int componentsCount = root.Components.Count;
      ICollection<string> childrenKeys = EnumStringKeysCore(root.RenderToStringSlow(true), transaction);

      foreach (var keyStr in childrenKeys)
      {
        var key = KeyPathComponents.Parse(keyStr);
        // Zero takes the root and all its descendants; n > 0 takes only keys exactly n levels
        // deeper. Example: a root with 2 components and n = 1 accepts only keys with 3 components.
        if (nTakeChildLevelOnly == 0 ? key.Components.Count >= componentsCount : key.Components.Count == componentsCount + nTakeChildLevelOnly)
        {
          // Check if key has matching prefix
          bool match = true;
          for (int i = 0; i < componentsCount; i++)
            if (!key.Components[i].Equals(root.Components[i]))
            {
              match = false;
              break;
            }

          if (match)
          {
            // The value is read again and may by now be null, in which case it is skipped. A
            // callback that throws is logged and enumeration goes on.
            var v = ((ISettingsStorage)this).Get(key, transaction);
            if (v != null)
              try
              {
                FCallback(key, v);
              }
              catch (Exception e)
              {
                myLogger.LogForeignException(e);
              }
          }
        }
      }
    }

    /// <summary>
    /// Each attachment builds a new workspace seeded from the outer transaction's storage, or from
    /// this storage when there is no outer one.
    /// </summary>
    ISettingsStorageTransactionData ISettingsStorage.AttachToTransaction([NotNull] Lifetime lifetime, [NotNull] ISettingsStorageTransactionContext transactionToAttach, [NotNull] ISettingsStorageTransactionContext transactionOuter)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (transactionToAttach == null) throw new ArgumentNullException("transactionToAttach");

      return new TransactionData(lifetime, this, transactionOuter);
    }

    /// <summary>
    /// Inside a transaction the erasure goes to the transaction's own storage, so it reaches this
    /// storage only on commit.
    /// </summary>
    public void EraseSubtree(KeyPathComponents root, ISettingsStorageTransactionContext transaction)
    {
      if (transaction != null)
        ((ISettingsStorage)transaction.GetTransactionData<TransactionData>(this).InTransactionStorage).EraseSubtree(root, null);
      else
      {
        string rootStr = root.RenderToStringSlow(true);
        // Erasing writes a null per key into the diff, so the deletions reach the stream on the
        // next save and each key raises its own change event.
        // The string prefix filter can also accept keys of a sibling whose name starts with the
        // root's, so components are compared one by one.
        foreach (var keyString in EnumStringKeysCore(rootStr, null))
          if (KeyPathComponents.Parse(keyString).StartsWith(root))
            Set(keyString, null, null);
      }
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the internal diff; with no pending changes the
    /// result is empty.
    /// </summary>
    Dictionary<string, object> ISettingsStorageSerializationCommon.GetInMemoryChangesDiffCopy()
    {
      using (myLockDiffToStream.UsingReadLock(OptionLockTimeout))
        return myDiffToStream != null
          ? new Dictionary<string, object>(myDiffToStream)
          : new Dictionary<string, object>();
    }

    /// <summary>
    /// Returns null while diff entries are pending, because they may be deletions or additions and
    /// emptiness cannot be judged without merging. Otherwise it reports whether the stream entries
    /// are empty.
    /// </summary>
    bool? ISettingsStorageSerializationCommon.IsEmpty
    {
      get
      {
        using (myLockDiffToStream.UsingReadLock(OptionLockTimeout))
        {
          if (myDiffToStream != null && !myDiffToStream.IsEmpty())
            return null;

          using (myLockEntriesInStream.UsingReadLock(OptionLockTimeout))
            return myEntriesInStream.IsEmpty();
        }
      }
    }

    /// <summary>
    /// A subscription lasts for the given lifetime. Inside a transaction it attaches to the
    /// transaction's storage, so it sees only changes made within that transaction and its commits
    /// from inner transactions.
    /// </summary>
    void ISettingsStorage.AdviseChange([NotNull] Lifetime lifetime, [NotNull] Action<SettingsStorageChangeArgs> FOnChange, ISettingsStorageTransactionContext transaction)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (FOnChange == null) throw new ArgumentNullException("FOnChange");

      if (transaction != null)
        ((ISettingsStorage)transaction.GetTransactionData<TransactionData>(this).InTransactionStorage).AdviseChange(lifetime, FOnChange, null);
      else
        lifetime.AddBracket(
          () =>
          {
            myLockChangeSinksWrite.Enter();
            try
            {
              // The array is replaced rather than modified, so FireChange can iterate a snapshot
              // without taking the spin lock.
              myChangeSinks = ArrayUtil.Add(myChangeSinks, FOnChange);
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
              myChangeSinks = ArrayUtil.Remove(myChangeSinks, FOnChange);
            }
            finally
            {
              myLockChangeSinksWrite.Exit();
            }
          });
    }

    /// <summary>
    /// Calls every subscriber in turn, and one that throws does not stop the rest. Dirty is set
    /// after all subscribers have run, and only for changes from writes.
    /// </summary>
    private void FireChange([NotNull] SettingsStorageChangeArgs args, bool isGettingDirty)
    {
      if (args.Keys.Count == 0) return;
      try
      {
        var changeSinks = myChangeSinks;
        for (int i = 0; i < changeSinks.Length; i++)
          try
          {
            changeSinks[i](args);
          }
          catch (Exception e)
          {
            myLogger.LogForeignException(e);
          }

        if (isGettingDirty && !args.Keys.IsEmpty())
          myIsDirty.Value = true;
      }
      catch (Exception e)
      {
        myLogger.LogAlgorithmError(e);
      }
    }

    [StringFormatMethod("message")]
    private void Trace(string message, params object[] args)
    {
      // Output takes the form [SettingsStorage(name)/Core] followed by the formatted message.
      if (SettingsStorageHelpers.OptionTrace)
        myLogger.LogMessage(string.Format("[SettingsStorage({1})/Core] {0}", string.Format(message, args), myName.QuoteIfNeeded()));
    }

    public override string ToString()
    {
      return string.Format("SettingsStorage({0})", Name.QuoteIfNeeded());
    }

    /// <summary>
    /// Lock acquisitions use a one-second timeout; the millisecond form serves the calls in Get
    /// that take an integer.
    /// </summary>
    private static readonly TimeSpan OptionLockTimeout = TimeSpan.FromSeconds(1);

    private static readonly int OptionLockTimeoutMs = (int)OptionLockTimeout.TotalMilliseconds;

    /// <summary>
    /// Null when no changes are pending. Save and Commit take the whole dictionary away, and Set
    /// creates a new one on demand.
    /// </summary>
    [CanBeNull]
    private Dictionary<string, object> myDiffToStream;

    [NotNull]
    private readonly Dictionary<string, object> myEntriesInStream = new Dictionary<string, object>();

    /// <summary>
    /// With recursion refused, the same thread cannot take this lock twice, which is why events are
    /// raised only after locks are released.
    /// </summary>
    private readonly ReaderWriterLockSlim myLockEntriesInStream = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

    private readonly ReaderWriterLockSlim myLockDiffToStream = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

    private readonly IProperty<bool> myIsDirty;

    /// <summary>
    /// Serializes Load and Save against each other; ordinary Get and Set do not take it.
    /// </summary>
    private readonly object myLockSerialization = new object();

    private readonly string myName;

    private readonly ILogger myLogger;

    /// <summary>
    /// Copy-on-write array of subscribers; readers take the current reference without locking.
    /// </summary>
    private Action<SettingsStorageChangeArgs>[] myChangeSinks = EmptyArray<Action<SettingsStorageChangeArgs>>.Instance;

    /// <summary>
    /// Only writers to the subscriber array take this lock.
    /// </summary>
    private SpinWaitLock myLockChangeSinksWrite;

    /// <summary>
    /// Per-transaction workspace. Writes go to the diff of InTransactionStorage, Commit pushes that
    /// diff into the outer storage, and Revert discards it.
    /// </summary>
    private class TransactionData : ISettingsStorageTransactionData
    {
      private readonly Lifetime myLifetime;
      private readonly TransactionData myTransactionDataOuter;

      [NotNull]
      public readonly SettingsStorageBase InTransactionStorage;

      [NotNull]
      public readonly SettingsStorageBase OuterTransactionStorage;

      [NotNull]
      public readonly SettingsStorageBase OutOfTransactionStorage;

      public TransactionData(
        [NotNull] Lifetime lifetime,
        [NotNull] SettingsStorageBase storageOutOfTransaction,
        [CanBeNull] ISettingsStorageTransactionContext transactionOuter)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (storageOutOfTransaction == null) throw new ArgumentNullException("storageOutOfTransaction");

        lifetime.AssertIsAlive();
        myLifetime = lifetime;
        // For a nested transaction the outer storage is the enclosing transaction's workspace, so
        // commits move one level outward at a time.
        myTransactionDataOuter = transactionOuter != null ? transactionOuter.GetTransactionData<TransactionData>(storageOutOfTransaction) : null;

        OuterTransactionStorage = myTransactionDataOuter != null ? myTransactionDataOuter.InTransactionStorage : storageOutOfTransaction;
        OutOfTransactionStorage = storageOutOfTransaction;
        InTransactionStorage = new SettingsStorageBase(lifetime, OuterTransactionStorage.Name + "/Transaction", storageOutOfTransaction.myLogger);

        // placing out of transaction data first to the (possibly previously empty) stream, placing in-transaction data so as to overlap their value
        using (OuterTransactionStorage.myLockDiffToStream.UsingReadLock(OptionLockTimeout))
        {
          // The outer diff lock is held across the copy and the overlay, so no Set on the outer
          // storage can slip in between them.
          using (OuterTransactionStorage.myLockEntriesInStream.UsingReadLock(OptionLockTimeout))
            InTransactionStorage.myEntriesInStream.AddRange(OuterTransactionStorage.myEntriesInStream);

          CommitDiffToStream(InTransactionStorage.myEntriesInStream, OuterTransactionStorage.myDiffToStream);
        }
      }

      #region ISettingsStorageTransactionData

      /// <summary>
      /// Reports the real storage outside any transaction, not the workspace.
      /// </summary>
      ISettingsStorage ISettingsStorageTransactionData.Storage
      {
        get
        {
          return OutOfTransactionStorage;
        }
      }

      /// <summary>
      /// Both lifetimes must still be alive. Holding the outer diff write lock satisfies the
      /// precondition of SetBatchWithDiffWriteLocked. Example: an inner diff of {x:5}, when the
      /// outer value of x is already 5, adds nothing and reports nothing.
      /// </summary>
      void ISettingsStorageTransactionData.Commit()
      {
        myLifetime.AssertIsAlive();
        if (myTransactionDataOuter != null)
          myTransactionDataOuter.myLifetime.AssertIsAlive();

        var keysChanged = new List<string>();
        Dictionary<string, object> diffFromTransaction;
        
        using (OuterTransactionStorage.myLockDiffToStream.UsingWriteLock(OptionLockTimeout))
        using (InTransactionStorage.myLockDiffToStream.UsingUpgradeableReadLock(OptionLockTimeout))
        {
          diffFromTransaction = InTransactionStorage.myDiffToStream;
          if (diffFromTransaction != null)
          {
            OuterTransactionStorage.SetBatchWithDiffWriteLocked(diffFromTransaction, keysChanged);

            using (InTransactionStorage.myLockDiffToStream.UsingWriteLock(OptionLockTimeout))
            using (InTransactionStorage.myLockEntriesInStream.UsingWriteLock(OptionLockTimeout))
            {
              // The diff is folded into the workspace's own entries and cleared, so reads inside
              // the transaction keep the committed values and a later commit does not apply them
              // again.
              CommitDiffToStream(InTransactionStorage.myEntriesInStream, InTransactionStorage.myDiffToStream);
              InTransactionStorage.myDiffToStream = null;
            }
          }
        }

        if (!keysChanged.IsEmpty())
        {
          // Keys are reported in sorted order on the outer storage after all locks are released,
          // and the outer storage becomes dirty.
          keysChanged.Sort();

          var keyPathChanged = new FrugalLocalList<KeyPathComponents>();
          foreach (string keyStr in keysChanged)
            keyPathChanged.Add(KeyPathComponents.Parse(keyStr));
          OuterTransactionStorage.FireChange(new SettingsStorageChangeArgs(keyPathChanged), isGettingDirty: true);
        }
      }

      /// <summary>
      /// Discarding the diff returns reads in the workspace to the snapshot taken when it was
      /// attached or last committed.
      /// </summary>
      void ISettingsStorageTransactionData.Revert()
      {
        using (InTransactionStorage.myLockDiffToStream.UsingWriteLock(OptionLockTimeout))
          InTransactionStorage.myDiffToStream = null;
      }

      #endregion
    }
  }
}
