/*
 * Holds the set of changed key paths passed along with a storage change, plus obsolete extension
 * methods that accept string keys. Each string key is parsed into KeyPathComponents and forwarded
 * to the storage's Get, Set or Enum with an optional transaction. Enumerated results are rendered
 * back into strings.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.dataStructures;

namespace JetBrains.Application.Settings.Storage
{
  public struct SettingsStorageChangeArgs
  {
    [NotNull] public readonly FrugalLocalList<KeyPathComponents> Keys;

    public SettingsStorageChangeArgs([NotNull] FrugalLocalList<KeyPathComponents> keys)
    {
      Keys = keys;
    }
  }
}

namespace JetBrains.Application.Settings.Storage
{
  [Obsolete]
  public static class ISettingsStorageEx_Obsolete
  {
    [Obsolete, CanBeNull]
    public static object GetObsolete([NotNull] this ISettingsStorage thіs, [NotNull] string key, ISettingsStorageTransactionContext transaction = null)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (key == null)
        throw new ArgumentNullException("key");
      // Parsing happens before the call, so a malformed key fails here and never reaches storage.
      return thіs.Get(KeyPathComponents.Parse(key), transaction);
    }

    [Obsolete]
    public static void SetObsolete([NotNull] this ISettingsStorage thіs, [NotNull] string key, [CanBeNull] object value, ISettingsStorageTransactionContext transaction = null)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (key == null)
        throw new ArgumentNullException("key");
      thіs.Set(KeyPathComponents.Parse(key), value, transaction);
    }

    [Obsolete, NotNull]
    public static ICollection<string> EnumKeysObsolete([NotNull] this ISettingsStorage thіs, [NotNull] string keyPrefix, ISettingsStorageTransactionContext transaction = null)
    {
      List<string> keys = new List<string>();
      // An empty prefix skips parsing and passes a components object with an empty list. Each key
      // reported by Enum is rendered back to a string and appended in the order the callback
      // delivers it.
      thіs.Enum(keyPrefix.IsEmpty() ? new KeyPathComponents(){Components = new List<KeyPathComponent>()} : KeyPathComponents.Parse(keyPrefix), 0, (components, o) => keys.Add(components.RenderToStringSlow(true)), transaction);
      return keys;
    }
  }
}
