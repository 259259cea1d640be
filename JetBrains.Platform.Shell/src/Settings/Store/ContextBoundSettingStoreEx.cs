using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Store;
using JetBrains.Util;
using System.Linq;

namespace JetBrains.Application.Settings.Store
{
  public static class ContextBoundSettingStoreEx
  {
    [System.Obsolete("Slow. Use EnumIndexedValues instead.")]
    public static IEnumerable<Pair<TEntryIndex, TEntryValue>> EnumerateIndexedEntry<TKeyClass, TEntryIndex, TEntryValue>
      (this IContextBoundSettingsStore settingsStore, System.Linq.Expressions.Expression<System.Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, IDictionary<SettingsKey, object> keyIndices = null)
      
    {
      // Each yielded pair costs a separate store lookup per index, which is why the obsolete note
      // calls this slow.
      var indexedEntry = settingsStore.Schema.GetIndexedEntry(lambdaexpression);
      foreach (var index in settingsStore.EnumEntryIndices(indexedEntry, keyIndices))
        if (index is TEntryIndex)
        {
          var value = settingsStore.GetIndexedValue(indexedEntry, index, keyIndices);
          // Indices whose lookup returns null are skipped, so only indices holding a value are
          // yielded.
          if (value != null)
            yield return Pair.Of((TEntryIndex) index, (TEntryValue) value);
        }
    }

    /// <summary>
    /// Sets the indexedvalues.
    /// </summary>
    /// <typeparam name="TKeyClass">The type of the key class.</typeparam>
    /// <typeparam name="TEntryIndex">The type of the entry index.</typeparam>
    /// <typeparam name="TEntryValue">The type of the entry value.</typeparam>
    /// <param name="settingsStore">The settings store.</param>
    /// <param name="lambdaexpression">The lambdaexpression.</param>
    /// <param name="newValues">The new values.</param>
    /// <param name="keyIndices">The key indices.</param>
    [System.Obsolete("Not reviewed yet, likely to change.")]
    public static void SetIndexedValues<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this IContextBoundSettingsStore settingsStore, [NotNull] System.Linq.Expressions.Expression<System.Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, [NotNull] IEnumerable<Pair<TEntryIndex, TEntryValue>> newValues, IDictionary<SettingsKey, object> keyIndices = null)
    {
      var indexedEntry = settingsStore.Schema.GetIndexedEntry(lambdaexpression);

      var existingValues = settingsStore.EnumIndexedValues(indexedEntry, keyIndices);

      // With nothing stored yet there is nothing to compare against or delete, so every new value
      // is appended straight away.
      if (existingValues.IsEmpty())
        AppendIndexedValues(settingsStore, lambdaexpression, newValues, keyIndices);
      else
      {
        // Every existing index starts out marked for deletion; an index is kept only when the new
        // values give it an equal value.
        var indicesToDelete = new JetHashSet<TEntryIndex>(existingValues.Keys.Cast<TEntryIndex>());
        var valuesToSet = new List<Pair<TEntryIndex, TEntryValue>>();

        foreach (var newKeyValue in newValues)
        {
          var newIndex = newKeyValue.First;
          var newValue = newKeyValue.Second;

          object existingValue;
          // Equals is object.Equals, so the stored boxed value is compared to the new one by value
          // equality, and a null pair compares equal. An unchanged index is neither removed nor
          // written again.
          if (existingValues.TryGetValue(newIndex, out existingValue) && Equals(existingValue, newValue))
            indicesToDelete.Remove(newIndex);
          else
            valuesToSet.Add(newKeyValue);
        }

        // Removals run before the appends, so an index that is both deleted and re-added is never
        // wiped after its new value is written.
        foreach (TEntryIndex deleteIndex in indicesToDelete)
          settingsStore.RemoveIndexedValue(indexedEntry, deleteIndex, keyIndices);

        AppendIndexedValues(settingsStore, lambdaexpression, valuesToSet, keyIndices);
      }
    }

    /// <summary>
    /// Resets the indexedvalues.
    /// </summary>
    /// <typeparam name="TKeyClass">The type of the key class.</typeparam>
    /// <typeparam name="TEntryIndex">The type of the entry index.</typeparam>
    /// <typeparam name="TEntryValue">The type of the entry value.</typeparam>
    /// <param name="settingsStore">The settings store.</param>
    /// <param name="lambdaexpression">The lambdaexpression.</param>
    /// <param name="keyIndices">The key indices.</param>
    [System.Obsolete("Not reviewed yet, likely to change.")]
    public static void ResetIndexedValues<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this IContextBoundSettingsStore settingsStore, [NotNull] System.Linq.Expressions.Expression<System.Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, IDictionary<SettingsKey, object> keyIndices = null)
    {
      var indexedEntry = settingsStore.Schema.GetIndexedEntry(lambdaexpression);
      // ToList copies the indices before any removal, so the store is not changed while its index
      // enumeration is still being read.
      foreach (TEntryIndex entryIndex in settingsStore.EnumEntryIndices(indexedEntry, keyIndices).ToList())
        settingsStore.RemoveIndexedValue(lambdaexpression, entryIndex, keyIndices);
    }

    /// <summary>
    /// Appends the indexedvalues.
    /// </summary>
    /// <typeparam name="TKeyClass">The type of the key class.</typeparam>
    /// <typeparam name="TEntryIndex">The type of the entry index.</typeparam>
    /// <typeparam name="TEntryValue">The type of the entry value.</typeparam>
    /// <param name="settingsStore">The settings store.</param>
    /// <param name="lambdaexpression">The lambdaexpression.</param>
    /// <param name="newValues">The new values.</param>
    /// <param name="keyIndices">The key indices.</param>
    [System.Obsolete("Not reviewed yet, likely to change.")]
    public static void AppendIndexedValues<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this IContextBoundSettingsStore settingsStore, [NotNull] System.Linq.Expressions.Expression<System.Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, [NotNull] IEnumerable<Pair<TEntryIndex, TEntryValue>> newValues, IDictionary<SettingsKey, object> keyIndices = null)
    {
      // Pairs are written in the given order, so when an index occurs twice the later value is the
      // one that stays.
      foreach (var keyValue in newValues)
        settingsStore.SetIndexedValue(lambdaexpression, keyValue.First, keyValue.Second, keyIndices);
    }
  }
}
