/*
 * Presents one indexed settings key as a map from index values to sets of values, stored as
 * indexed entries whose boolean part is always written as true. Each operation turns the index
 * into a key-index dictionary with SettingsIndexedKeyUtil.CreateKeyIndices and then calls the
 * context-bound store. The Create factories look up the indexed key for TKeyClass in the store's
 * schema.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using JetBrains.Application.DataContext;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Store
{
  public class OneToSetSettingAccessor<TKeyClass, TIndex, TValue>
  {
    private readonly IContextBoundSettingsStore myContextBoundSettingsStore;
    private readonly SettingsIndexedKey mySettingsKey;
    private readonly Expression<System.Func<TKeyClass, IIndexedEntry<TValue, bool>>> myExpression;

    private OneToSetSettingAccessor(IContextBoundSettingsStore contextBoundSettingsStore, SettingsIndexedKey settingsKey, Expression<System.Func<TKeyClass, IIndexedEntry<TValue, bool>>> expression)
    {
      myContextBoundSettingsStore = contextBoundSettingsStore;
      mySettingsKey = settingsKey;
      myExpression = expression;
    }

    public void Add(TIndex index, params TValue[] values)
    {
      IDictionary<SettingsKey, object> dict = SettingsIndexedKeyUtil.CreateKeyIndices((SettingsKey) mySettingsKey, index);
      // The indexed key is created before appending, so Add works for an index that has no entry
      // yet. Each value is stored as a pair with true, and calling Add with no values still
      // creates the key.
      myContextBoundSettingsStore.CreateIndexedKey(mySettingsKey, dict);
      myContextBoundSettingsStore.AppendIndexedValues(myExpression, values.Select(v => Pair.Of(v, true)), dict);
    }

    public void Remove(TIndex index, TValue value)
    {
      IDictionary<SettingsKey, object> dict = SettingsIndexedKeyUtil.CreateKeyIndices((SettingsKey) mySettingsKey, index);
      myContextBoundSettingsStore.RemoveIndexedValue(myExpression, value, dict);
    }

    public void RemoveIndex(TIndex index)
    {
      IDictionary<SettingsKey, object> dict = SettingsIndexedKeyUtil.CreateKeyIndices((SettingsKey) mySettingsKey, index);
      myContextBoundSettingsStore.DeleteIndexedKey(mySettingsKey, dict);
    }

    public void Clear()
    {
      // The keys are copied into a list first, so the deletes do not run while the store's key
      // enumeration is still being iterated.
      List<object> keys = myContextBoundSettingsStore.EnumIndexedKey(mySettingsKey, null).ToList();
      foreach (object key in keys)
      {
        IDictionary<SettingsKey, object> dict = SettingsIndexedKeyUtil.CreateKeyIndices((SettingsKey) mySettingsKey, key);
        myContextBoundSettingsStore.DeleteIndexedKey(mySettingsKey, dict);
      }
    }

    public IEnumerable<TIndex> GetIndicesWithValues()
    {
      // This is lazy: stored keys are cast to TIndex, and each one is kept only if GetValues
      // yields at least one value, which costs one extra entry enumeration per index.
      return myContextBoundSettingsStore.EnumIndexedKey(mySettingsKey, null)
        .Cast<TIndex>()
        .Where(index => GetValues(index).Any());
    }

    public IEnumerable<TValue> GetValues(TIndex index)
    {
      IDictionary<SettingsKey, object> dict = SettingsIndexedKeyUtil.CreateKeyIndices((SettingsKey) mySettingsKey, index);
      // Only the value part of each pair is returned; the boolean flag is ignored.
      return myContextBoundSettingsStore.EnumerateIndexedEntry(myExpression, dict).Select(pair => pair.First);
    }

    public static OneToSetSettingAccessor<TKeyClass, TIndex, TValue> Create(ISettingsStore settingsStore, IDataContext dataContext, Expression<System.Func<TKeyClass, IIndexedEntry<TValue, bool>>> expression)
    {
      SettingsIndexedKey indexedKey = settingsStore.Schema.GetIndexedKey<TKeyClass>();
      // Binds the store to the data context once, and every later operation uses that binding.
      return new OneToSetSettingAccessor<TKeyClass, TIndex, TValue>(settingsStore.BindToContext(dataContext), indexedKey, expression);
    }

    public static OneToSetSettingAccessor<TKeyClass, TIndex, TValue> Create(IContextBoundSettingsStore contextBoundSettingsStore, Expression<System.Func<TKeyClass, IIndexedEntry<TValue, bool>>> expression)
    {
      SettingsIndexedKey indexedKey = contextBoundSettingsStore.Schema.GetIndexedKey<TKeyClass>();
      return new OneToSetSettingAccessor<TKeyClass, TIndex, TValue>(contextBoundSettingsStore, indexedKey, expression);
    }
  }
}
