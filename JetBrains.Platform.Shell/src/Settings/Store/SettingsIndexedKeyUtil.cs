namespace JetBrains.Application.Settings.Store
{
  using System.Collections.Generic;

  /// <summary>
  ///   Utility API intended to be used in parts of the settings system that are specified by <see cref="SettingsIndexedKey"/> type of the settings schema.
  /// </summary>
  public static class SettingsIndexedKeyUtil
  {
    /// <summary>
    ///   Creates a new key index dictionary.
    /// </summary>
    /// <param name="store">
    ///   The store from which the settings key will be looked up.
    /// </param>
    /// <param name="index">
    ///   The key index.
    /// </param>
    /// <typeparam name="TKeyClass">
    ///   The key class of the settings key to look up.
    /// </typeparam>
    /// <typeparam name="TIndex">
    ///   The type of <paramref name="index"/>.
    /// </typeparam>
    /// <returns>
    ///   The settings key index dictionary which is suitable for use with <see cref="IContextBoundSettingsStore.GetIndexedValue{TKeyClass,TEntryClass,TValueClass}(TypeMemberAccess{TKeyClass,SettingsIndexedEntry{TEntryClass}},IDictionary{SettingsKey,object})"/> and the like.
    /// </returns>
    public static IDictionary<SettingsKey, object> CreateKeyIndices<TKeyClass, TIndex>(ISettingsStore store, TIndex index)
    {
      // The schema lookup is by the key class type, so the resulting dictionary holds exactly one
      // entry for that key.
      var key = store.Schema.GetKey<TKeyClass>();

      return CreateKeyIndices<TIndex>(key, index);
    }

    /// <summary>
    ///   Creates a new key index dictionary.
    /// </summary>
    /// <param name="settingsKey">
    ///   The settings key to which the key index will be associated.
    /// </param>
    /// <param name="index">
    ///   The key index.
    /// </param>
    /// <typeparam name="TIndex">
    ///   The type of <paramref name="index"/>.
    /// </typeparam>
    /// <returns>
    ///   The settings key index dictionary which is suitable for use with <see cref="IContextBoundSettingsStore.GetIndexedValue{TKeyClass,TEntryClass,TValueClass}(TypeMemberAccess{TKeyClass,SettingsIndexedEntry{TEntryClass}},IDictionary{SettingsKey,object})"/> and the like.
    /// </returns>
    public static IDictionary<SettingsKey, object> CreateKeyIndices<TIndex>(SettingsKey settingsKey, TIndex index)
    {
      // One entry only; further keys for nested indexed settings are added with AddKey, which can
      // be chained since it returns the same dictionary.
      return new Dictionary<SettingsKey, object> {{settingsKey, index}};
    }

    /// <summary>
    ///   Adds a given settings key and its index to a given key-index dictionary.
    /// </summary>
    /// <param name="dictionary">
    ///   The dictionary.
    /// </param>
    /// <param name="settingsKey">
    ///   The settings key to add to <paramref name="dictionary"/>.
    /// </param>
    /// <param name="index">
    ///   The index of the key <paramref name="settingsKey"/>.
    /// </param>
    /// <typeparam name="TIndex">
    ///   The type of <paramref name="index"/>.
    /// </typeparam>
    /// <returns>
    ///   The dictionary.
    /// </returns>
    public static IDictionary<SettingsKey, object> AddKey<TIndex>(this IDictionary<SettingsKey, object> dictionary, SettingsKey settingsKey, TIndex index)
    {
      // Dictionary.Add throws ArgumentException when the key is already present, so each settings
      // key may carry only one index per dictionary.
      dictionary.Add(settingsKey, index);

      // Returning the same instance lets calls chain, for example CreateKeyIndices(key,
      // "a").AddKey(child, 2) yields a two-entry map.
      return dictionary;
    }
  }
}
