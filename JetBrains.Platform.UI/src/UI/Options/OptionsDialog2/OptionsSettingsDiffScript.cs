/*
 * Compares two settings stores and builds an ordered list of script actions that, when run against
 * a target store or storage mount point, repeat the changes found in the changed store relative to
 * the clean one. Emit snapshots both stores and hands them to Emit2, which walks the key tree from
 * the roots. DiffKeysList splits key instances into deleted, created and common sets.
 * DiffKeysList_Key emits indexed-key creation or deletion, then diffs that key's entries and child
 * keys. A single keyIndices dictionary is shared by the whole walk, and every action copies it
 * when constructed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.Storage;
using JetBrains.Util.Special;
using JetBrains.Annotations;
using JetBrains.Util;
using SettingsKeyInstance = JetBrains.Application.Settings.SettingsStoreChangeArgs.SettingsKeyInstance;
using SettingsEntryInstance = JetBrains.Application.Settings.SettingsStoreChangeArgs.SettingsEntryInstance;

namespace JetBrains.UI.Options.OptionsDialog2
{
  /// <summary>
  /// Stateless apart from the two read-only comparers, so concurrent calls share nothing mutable;
  /// all per-call state lives in the list and dictionary created in Emit2.
  /// </summary>
  internal static class OptionsSettingsDiffScript
  {
    /// <exception cref="T:System.ArgumentNullException">
    /// Parameter 'storeClean'
    /// or
    /// parameter 'storeChanged'
    /// is null.
    /// </exception>
    [NotNull]
    public static List<IScriptAction> Emit([NotNull] IContextBoundSettingsStore storeClean,
                                           [NotNull] IContextBoundSettingsStore storeChanged,
                                           [NotNull] ILogger logger)
    {
      // Checks arguments before snapshotting, so a null store fails here rather than inside
      // GetSnapshot.
      if (storeClean == null)
        throw new ArgumentNullException("storeClean");
      if (storeChanged == null)
        throw new ArgumentNullException("storeChanged");
      if (logger==null)
        throw new ArgumentNullException("logger");

      // Both snapshots are taken with GetSnapshot(null, null), and the stores themselves are still
      // passed on because values are read from them, not from the snapshots.
      return Emit2(storeClean, storeChanged, storeClean.GetSnapshot(null, null), storeChanged.GetSnapshot(null, null), logger);
    }

    /// <exception cref="T:System.ArgumentNullException">
    /// Parameter 'storeClean'
    /// or
    /// parameter 'storeChanged'
    /// or
    /// parameter 'snapshotClean'
    /// or
    /// parameter 'snapshotChanged'
    /// is null.
    /// </exception>
    [NotNull]
    public static List<IScriptAction> Emit2([NotNull] IContextBoundSettingsStore storeClean,
                                            [NotNull] IContextBoundSettingsStore storeChanged,
                                            [NotNull] SettingsStoreChangeArgs snapshotClean,
                                            [NotNull] SettingsStoreChangeArgs snapshotChanged,
                                            [NotNull] ILogger logger)
    {
      // Lets a caller supply snapshots it already holds; the snapshots only decide which keys and
      // entries are visited, while the stores answer whether keys are defined and what values they
      // hold.
      if (storeClean == null)
        throw new ArgumentNullException("storeClean");
      if (storeChanged == null)
        throw new ArgumentNullException("storeChanged");

      if (snapshotClean == null)
        throw new ArgumentNullException("snapshotClean");
      if (snapshotChanged == null)
        throw new ArgumentNullException("snapshotChanged");

      if (logger==null)
        throw new ArgumentNullException("logger");

      // Actions are appended in visiting order: for each key, its create/delete action comes
      // first, then its entry actions, then those of its child keys.
      var script = new List<IScriptAction>();
      // Maps each indexed key on the current path to its index value; WithKeyIndex adds a key
      // before descending into it and removes it afterwards, so siblings never see each other's
      // indices.
      var keyIndices = new Dictionary<SettingsKey, object>();

      // The list is returned after this call, so it holds whatever actions were appended before
      // any failure the logger handles.
      logger.CatchAsAlgorithmError(() =>
      {
        DiffKeysList(storeClean, storeChanged, snapshotClean.RootKeys, snapshotChanged.RootKeys, keyIndices, script, logger);
      });
      return script;
    }

    private static void DiffKeysList(IContextBoundSettingsStore storeClean,
                                    IContextBoundSettingsStore storeChanged,
                                    IList<SettingsKeyInstance> keysClean,
                                    IList<SettingsKeyInstance> keysChanged,
                                    Dictionary<SettingsKey, object> keyIndices,
                                    List<IScriptAction> script,
                                    ILogger logger)
    {
      // Under myKeyInstanceIndexComparer two instances match when they share the same SettingsKey
      // object and the same IndexSerialized string, so at most one instance per key/index pair
      // survives in each set.
      var setClean = new JetHashSet<SettingsKeyInstance>(keysClean, myKeyInstanceIndexComparer);
      var setChanged = new JetHashSet<SettingsKeyInstance>(keysChanged, myKeyInstanceIndexComparer);

      // Keys only in the clean list are visited with a null changed side. Example: clean {A, B[x]}
      // and changed {B[x], B[y]} give deleted {A}, created {B[y]} and common {B[x]}.
      var deleted = new JetHashSet<SettingsKeyInstance>(setClean, myKeyInstanceIndexComparer);
      deleted.ExceptWith(setChanged);
      deleted.ForEach(keyClean =>
                      DiffKeysList_Key(storeClean, storeChanged, keyClean, null, keyIndices, script, logger)
        );

      // Keys only in the changed list are visited with a null clean side, so all their entries and
      // children are compared against empty clean lists.
      var created = new JetHashSet<SettingsKeyInstance>(setChanged, myKeyInstanceIndexComparer);
      created.ExceptWith(setClean);
      created.ForEach(keyChanged =>
                      DiffKeysList_Key(storeClean, storeChanged, null, keyChanged, keyIndices, script, logger)
        );

      // Keys present on both sides are visited with both instances so their entries and children
      // can be compared one to one.
      var maybeChanged = new JetHashSet<SettingsKeyInstance>(setClean, myKeyInstanceIndexComparer);
      maybeChanged.IntersectWith(setChanged);
      maybeChanged.ForEach(keyClean =>
                           {
                             // keyClean and its match are equal only under the comparer and carry
                             // their own entries and children, so the changed-side instance must
                             // be fetched from setChanged rather than reusing keyClean.
                             var keyChanged = setChanged.GetValue(keyClean);
                             DiffKeysList_Key(storeClean, storeChanged, keyClean,
                                              keyChanged, keyIndices, script, logger);
                           });
    }

    /// <summary>
    /// Equality is reference identity of the SettingsKey plus ordinal string equality of
    /// IndexSerialized, with null equal to null for non-indexed keys. The hash is (key hash * 239)
    /// XOR the index hash, a null index hashing like an empty string; that only shares a bucket,
    /// since null and "" still compare unequal.
    /// </summary>
    private static readonly EqualityComparer<SettingsKeyInstance>
      myKeyInstanceIndexComparer = EqualityComparer.Create<SettingsKeyInstance>(
        (a, b) => ReferenceEquals(a.SettingsKey, b.SettingsKey) && (a.IndexSerialized == b.IndexSerialized),
        k => k.SettingsKey.GetHashCode() * 239 ^ ((k.IndexSerialized ?? "").GetHashCode()));

    [SuppressMessage("ReSharper.Suggestion", "RedundantLambdaParameterType", Justification = "ReSharper bulb irrevocably ruins this code")]
    private static void DiffKeysList_Key(IContextBoundSettingsStore storeClean,
                                      IContextBoundSettingsStore storeChanged,
                                      [CanBeNull] SettingsKeyInstance keyClean,
                                      [CanBeNull] SettingsKeyInstance keyChanged,
                                      Dictionary<SettingsKey, object> keyIndices,
                                      List<IScriptAction> script,
                                      ILogger logger)
    {
      // When both sides are given they are equal under the comparer, so either one supplies the
      // SettingsKey and index used below.
      var keyAny = keyClean ?? keyChanged;
      if (keyAny == null)
        throw new InvalidOperationException("No key instance specified.");

      // The work runs inside WithKeyIndex, so keyIndices already includes this key's own index
      // when definedness is checked, when entries are read and when actions copy the dictionary.
      WithKeyIndex(keyAny, keyIndices, () =>
      {
        // create/delete indexed keys
        if (keyAny.SettingsKey.IsIndexed)
        {
          // Reached only for keys reporting IsIndexed, which the cast relies on.
          var indexedKey = (SettingsIndexedKey) keyAny.SettingsKey;
          // Emits an action only when the two stores disagree: defined only in the changed store
          // gives CreateIndexedKey, defined only in the clean store gives DeleteIndexedKey. When
          // both or neither define it, nothing is emitted and entries and children are still
          // diffed.
          if (storeClean.IsIndexedKeyDefined(indexedKey, keyIndices) !=
              storeChanged.IsIndexedKeyDefined(indexedKey, keyIndices))
          {
            if (storeChanged.IsIndexedKeyDefined(indexedKey, keyIndices))
              script.Add(new CreateIndexedKeyAction(indexedKey, keyIndices));
            else
              script.Add(new DeleteIndexedKeyAction(indexedKey, keyIndices));
          }
        }

        // diff entries
        DiffEntriesList(storeClean, storeChanged, keyClean != null ? keyClean.Entries : new SettingsEntryInstance[0], keyChanged != null ? keyChanged.Entries : new SettingsEntryInstance[0], keyIndices, script);

        // diff child keys
        DiffKeysList(storeClean, storeChanged, keyClean != null ? keyClean.Children : new SettingsKeyInstance[0], keyChanged != null ? keyChanged.Children : new SettingsKeyInstance[0], keyIndices, script, logger);
      }, logger);
    }

    /// <exception cref="T:System.ArgumentNullException">
    /// Parameter 'keyinstance'
    /// or
    /// parameter 'keyIndices'
    /// or
    /// parameter 'F'
    /// is null.
    /// </exception>
    private static void WithKeyIndex([NotNull] SettingsKeyInstance keyinstance,
                                    [NotNull] Dictionary<SettingsKey, object> keyIndices,
                                    [NotNull] Action F,
                                    [NotNull] ILogger logger)
    {
      // Null checks run before keyIndices is touched, so a failed check leaves the shared
      // dictionary unchanged.
      if (keyinstance == null)
        throw new ArgumentNullException("keyinstance");
      if (keyIndices == null)
        throw new ArgumentNullException("keyIndices");
      if (F == null)
        throw new ArgumentNullException("F");
      if (logger==null)
        throw new ArgumentNullException("logger");

      // Only instances with a serialized index add an entry, overwriting any value already stored
      // for the same SettingsKey.
      if (keyinstance.IndexSerialized != null)
      {
        keyIndices[keyinstance.SettingsKey] = keyinstance.TryGetIndexValue();
      }

      // The action runs through the logger's CatchAsAlgorithmError, so if that call handles a
      // failure in one key's subtree, the walk goes on with the remaining keys.
      logger.CatchAsAlgorithmError(F);

      // Removal is unconditional and a no-op for keys never added. Actions already emitted keep
      // their own copies, so removing the key here does not change them.
      keyIndices.Remove(keyinstance.SettingsKey);
    }

    [SuppressMessage("ReSharper.Suggestion", "RedundantLambdaParameterType", Justification = "ReSharper bulb irrevocably ruins this code")]
    private static void DiffEntriesList(IContextBoundSettingsStore storeClean,
                                       IContextBoundSettingsStore storeChanged,
                                       IList<SettingsEntryInstance> entriesClean,
                                       IList<SettingsEntryInstance> entriesChanged,
                                       Dictionary<SettingsKey, object> keyIndices,
                                       List<IScriptAction> script)
    {
      // Entries are matched by the same rule as keys: same SettingsEntry object and same
      // IndexSerialized string.
      var hashClean = new JetHashSet<SettingsEntryInstance>(entriesClean, myEntryInstanceIndexComparer);
      var hashChanged = new JetHashSet<SettingsEntryInstance>(entriesChanged, myEntryInstanceIndexComparer);
      // Entries present only on the clean side. An indexed one becomes RemoveIndexedValue for its
      // index; a scalar one becomes ResetValue.
      var deleted = hashClean.Clone();
      deleted.ExceptWith(hashChanged);
      deleted.ForEach(entryClean =>
                      {
                        if (entryClean.SettingsEntry.IsIndexed)
                        {
                          // When the index value cannot be obtained, the deleted indexed entry
                          // produces no action at all.
                          var indexValue = entryClean.TryGetIndexValue();
                          if (indexValue != null)
                            script.Add(new RemoveIndexedValueAction((SettingsIndexedEntry) entryClean.SettingsEntry,
                                                                    indexValue, keyIndices));
                        }
                        else
                        {
                          script.Add(new ResetValueAction((SettingsScalarEntry) entryClean.SettingsEntry, keyIndices));
                        }
                      });
      // Every changed-side entry is examined, new or not. diff starts true when the clean side has
      // no matching instance, and only entries present on both sides have their values compared.
      hashChanged.ForEach(entryChanged =>
                          {
                            SettingsEntryInstance entryClean;
                            var diff = !hashClean.TryGetValue(entryChanged, out entryClean);

                            // compute difference by value
                            if (entryChanged.SettingsEntry.IsIndexed)
                            {
                              var entry = (SettingsIndexedEntry) entryChanged.SettingsEntry;
                              var indexValue = entryChanged.TryGetIndexValue();
                              if (indexValue != null)
                              {
                                // Values come from the stores using the current keyIndices, not
                                // from the snapshot. An indexed entry whose index value cannot be
                                // obtained is skipped, like in the deleted pass.
                                var value = storeChanged.GetIndexedValue(entry, indexValue, keyIndices);
                                if (!diff)
                                  diff = !Equals(value, storeClean.GetIndexedValue(entry, indexValue, keyIndices));

                                if (diff)
                                {
                                  // A null value from the changed store becomes a removal, because
                                  // SetIndexedValueAction rejects a null value.
                                  if (value != null)
                                    script.Add(new SetIndexedValueAction(entry, indexValue, keyIndices, value));
                                  else
                                    script.Add(new RemoveIndexedValueAction(entry, indexValue, keyIndices));
                                }
                              }
                            }
                            else
                            {
                              var entry = (SettingsScalarEntry) entryChanged.SettingsEntry;
                              // Same scheme as the indexed case: a value read from the changed
                              // store is compared with the clean store only when the entry exists
                              // on both sides.
                              var value = storeChanged.GetValue(entry, keyIndices);
                              if (!diff)
                                diff = !Equals(value, storeClean.GetValue(entry, keyIndices));

                              if (diff)
                              {
                                // A null value becomes ResetValue instead, since SetValueAction
                                // rejects null.
                                if (value != null)
                                  script.Add(new SetValueAction(entry, value, keyIndices));
                                else
                                  script.Add(new ResetValueAction(entry, keyIndices));
                              }
                            }
                          });
    }

    /// <summary>
    /// Same identity and hash scheme as the key comparer, applied to SettingsEntry and its
    /// serialized index.
    /// </summary>
    private static readonly EqualityComparer<SettingsEntryInstance>
      myEntryInstanceIndexComparer = EqualityComparer.Create<SettingsEntryInstance>(
        (a, b) => ReferenceEquals(a.SettingsEntry, b.SettingsEntry) && (a.IndexSerialized == b.IndexSerialized),
        k => k.SettingsEntry.GetHashCode() * 239 ^ ((k.IndexSerialized ?? "").GetHashCode()));

    /// <summary>
    /// Writes one scalar value. The entry and value are required, while keyIndices may be null and
    /// is then passed on as null.
    /// </summary>
    private class SetValueAction : IScriptAction
    {
      private readonly SettingsScalarEntry myEntry;

      private readonly object myValue;

      private readonly IDictionary<SettingsKey, object> myKeyIndices;

      /// <exception cref="T:System.ArgumentNullException">
      /// Parameter 'entry'
      /// or
      /// parameter 'value'
      /// is null.
      /// </exception>
      public SetValueAction([NotNull] SettingsScalarEntry entry, [NotNull] object value,
                            [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
      {
        if (entry == null)
          throw new ArgumentNullException("entry");
        if (value == null)
          throw new ArgumentNullException("value");

        myEntry = entry;
        myValue = value;
        // Copied because the dictionary passed in is the shared one that WithKeyIndex keeps
        // changing during the walk; without the copy the action would see the indices of whatever
        // key was visited last.
        this.myKeyIndices = (keyIndices != null) ? new Dictionary<SettingsKey, object>(keyIndices) : null;
      }

      public void Execute(IContextBoundSettingsStore storeTarget)
      {
        storeTarget.SetValue(myEntry, myValue, myKeyIndices);
      }

      /// <summary>
      /// Writes through ScalarSettingsStoreAccess and passes isForcingWriting on unchanged.
      /// </summary>
      public void Execute(ISettingsStorageMountPoint mountTarget, bool isForcingWriting, ISettingsStorageTransactionContext transaction, ILogger logger)
      {
        ScalarSettingsStoreAccess.SetValue(mountTarget, myEntry, myKeyIndices, myValue, isForcingWriting, transaction, logger);
      }

      public override string ToString()
      {
        // The value goes through QuoteIfNeeded, so the result reads like SetValue(Name = value).
        return string.Format("SetValue({0} = {1})",
          myEntry.LocalName, myValue.QuoteIfNeeded());
      }
    }

    /// <summary>
    /// Returns a scalar entry to its default. The diff emits it when a scalar entry exists only on
    /// the clean side, or when the changed store returns null for it.
    /// </summary>
    private class ResetValueAction : IScriptAction
    {
      private readonly SettingsScalarEntry myEntry;

      private readonly IDictionary<SettingsKey, object> myKeyIndices;

      /// <exception cref="T:System.ArgumentNullException">
      /// Parameter 'entry'
      /// is null.
      /// </exception>
      public ResetValueAction([NotNull] SettingsScalarEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
      {
        if (entry == null)
          throw new ArgumentNullException("entry");

        myEntry = entry;
        this.myKeyIndices = (keyIndices != null) ? new Dictionary<SettingsKey, object>(keyIndices) : null;
      }

      public void Execute(IContextBoundSettingsStore storeTarget)
      {
        storeTarget.ResetValue(myEntry, myKeyIndices);
      }

      public void Execute(ISettingsStorageMountPoint mountTarget, bool isForcingWriting, ISettingsStorageTransactionContext transaction, ILogger logger)
      {
        // When forcing writing, the entry's default value is written explicitly instead of
        // resetting, so the mount point ends up holding a stored value rather than none.
        if (isForcingWriting)
          ScalarSettingsStoreAccess.SetValue(mountTarget, myEntry, myKeyIndices, myEntry.GetDefaultValueInEntryMemberType(), true, transaction, logger);
        else
          ScalarSettingsStoreAccess.ResetValue(mountTarget, myEntry, myKeyIndices, transaction, logger);
      }

      public override string ToString()
      {
        return string.Format("ResetValue({0})",
          myEntry.LocalName);
      }
    }

    /// <summary>
    /// Constructor arguments run entry, index, keyIndices, value, which differs from
    /// SetValueAction's entry, value, keyIndices order.
    /// </summary>
    private class SetIndexedValueAction : IScriptAction
    {
      private readonly SettingsIndexedEntry myEntry;

      private readonly object myValue;

      private readonly object myIndex;

      private readonly IDictionary<SettingsKey, object> myKeyIndices;

      /// <exception cref="T:System.ArgumentNullException">
      /// Parameter 'entry'
      /// or
      /// parameter 'value'
      /// or
      /// parameter 'index'
      /// is null.
      /// </exception>
      public SetIndexedValueAction([NotNull] SettingsIndexedEntry entry, [NotNull] object index, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [NotNull] object value)
      {
        if (entry == null)
          throw new ArgumentNullException("entry");
        if (value == null)
          throw new ArgumentNullException("value");
        if (index == null)
          throw new ArgumentNullException("index");

        myEntry = entry;
        myValue = value;
        myIndex = index;
        this.myKeyIndices = (keyIndices != null) ? new Dictionary<SettingsKey, object>(keyIndices) : null;
      }

      public void Execute(IContextBoundSettingsStore storeTarget)
      {
        storeTarget.SetIndexedValue(myEntry, myIndex, myKeyIndices, myValue);
      }

      public void Execute(ISettingsStorageMountPoint mountTarget, bool isForcingWriting, ISettingsStorageTransactionContext transaction, ILogger logger)
      {
        ScalarSettingsStoreAccess.SetIndexedValue(mountTarget, myEntry, myIndex, myKeyIndices, myValue, transaction, logger);
      }

      public override string ToString()
      {
        // Index and value are placed by position, giving SetIndexedValue(Name[index] = value).
        return string.Format("SetIndexedValue({0}[{2}] = {1})",
          myEntry.LocalName, myValue.QuoteIfNeeded(), myIndex);
      }
    }

    /// <summary>
    /// Removes one indexed value, identified by its entry, its index and the copied key indices.
    /// </summary>
    private class RemoveIndexedValueAction : IScriptAction
    {
      private readonly SettingsIndexedEntry myEntry;

      private readonly object myIndex;

      private readonly IDictionary<SettingsKey, object> myKeyIndices;

      /// <exception cref="T:System.ArgumentNullException">
      /// Parameter 'entry'
      /// or
      /// parameter 'index'
      /// is null.
      /// </exception>
      public RemoveIndexedValueAction([NotNull] SettingsIndexedEntry entry, [NotNull] object index, [CanBeNull] IDictionary<SettingsKey, object> keyIndices)
      {
        if (entry == null)
          throw new ArgumentNullException("entry");
        if (index == null)
          throw new ArgumentNullException("index");

        myEntry = entry;
        myIndex = index;
        this.myKeyIndices = (keyIndices != null) ? new Dictionary<SettingsKey, object>(keyIndices) : null;
      }

      public void Execute(IContextBoundSettingsStore storeTarget)
      {
        storeTarget.RemoveIndexedValue(myEntry, myIndex, myKeyIndices);
      }

      public void Execute(ISettingsStorageMountPoint mountTarget, bool isForcingWriting, ISettingsStorageTransactionContext transaction, ILogger logger)
      {
        // Unlike the store-level Execute, this path passes isForcingWriting on to the storage
        // access call.
        ScalarSettingsStoreAccess.RemoveIndexedValue(mountTarget, myEntry, myIndex, myKeyIndices, isForcingWriting, transaction, logger);
      }

      public override string ToString()
      {
        return string.Format("RemoveIndexedValue({0}[{1}])",
          myEntry.LocalName, myIndex);
      }
    }

    /// <summary>
    /// keyIndices is required here. In the diff it is the shared dictionary taken inside
    /// WithKeyIndex, so it holds this key's own index whenever the instance had a serialized index.
    /// </summary>
    private class CreateIndexedKeyAction : IScriptAction
    {
      private readonly SettingsIndexedKey myKey;

      private readonly IDictionary<SettingsKey, object> myKeyIndices;

      /// <exception cref="T:System.ArgumentNullException">
      /// Parameter 'key'
      /// or
      /// parameter 'keyIndices'
      /// is null.
      /// </exception>
      public CreateIndexedKeyAction([NotNull] SettingsIndexedKey key, [NotNull] IDictionary<SettingsKey, object> keyIndices)
      {
        if (key == null)
          throw new ArgumentNullException("key");
        if (keyIndices == null)
          throw new ArgumentNullException("keyIndices");

        myKey = key;
        myKeyIndices = new Dictionary<SettingsKey, object>(keyIndices);
      }

      public void Execute(IContextBoundSettingsStore storeTarget)
      {
        storeTarget.CreateIndexedKey(myKey, myKeyIndices);
      }

      public void Execute(ISettingsStorageMountPoint mountTarget, bool isForcingWriting, ISettingsStorageTransactionContext transaction, ILogger logger)
      {
        ScalarSettingsStoreAccess.CreateIndexedKey(mountTarget, myKey, myKeyIndices, transaction, logger);
      }

      public override string ToString()
      {
        // The key's own index is read back from the copied dictionary, so it prints as Name[index]
        // using the value captured at construction.
        return string.Format("CreateIndexedKey({0}[{1}])",
          myKey.LocalName, myKeyIndices.TryGetValue(myKey));
      }
    }

    /// <summary>
    /// Mirror of CreateIndexedKeyAction, emitted when only the clean store defines the indexed key.
    /// </summary>
    private class DeleteIndexedKeyAction : IScriptAction
    {
      private readonly SettingsIndexedKey myKey;

      private readonly IDictionary<SettingsKey, object> myKeyIndices;

      /// <exception cref="T:System.ArgumentNullException">
      /// Parameter 'key'
      /// or
      /// parameter 'keyIndices'
      /// is null.
      /// </exception>
      public DeleteIndexedKeyAction([NotNull] SettingsIndexedKey key, [NotNull] IDictionary<SettingsKey, object> keyIndices)
      {
        if (key == null)
          throw new ArgumentNullException("key");
        if (keyIndices == null)
          throw new ArgumentNullException("keyIndices");

        myKey = key;
        myKeyIndices = new Dictionary<SettingsKey, object>(keyIndices);
      }

      public void Execute(IContextBoundSettingsStore storeTarget)
      {
        storeTarget.DeleteIndexedKey(myKey, myKeyIndices);
      }

      public void Execute(ISettingsStorageMountPoint mountTarget, bool isForcingWriting, ISettingsStorageTransactionContext transaction, ILogger logger)
      {
        // Passes isForcingWriting on, as RemoveIndexedValueAction does.
        ScalarSettingsStoreAccess.DeleteIndexedKey(mountTarget, myKey, myKeyIndices, isForcingWriting, transaction, logger);
      }

      public override string ToString()
      {
        return string.Format("DeleteIndexedKey({0}[{1}])",
          myKey.LocalName, myKeyIndices.TryGetValue(myKey));
      }
    }

    /// <summary>
    /// Each action can be replayed either on a context-bound store or directly on a storage mount
    /// point within a transaction.
    /// </summary>
    internal interface IScriptAction
    {
      void Execute([NotNull] IContextBoundSettingsStore storeTarget);

      void Execute([NotNull] ISettingsStorageMountPoint mountTarget,
                   bool isForcingWriting,
                   ISettingsStorageTransactionContext transaction,
                   ILogger logger);
    }
  }
}
