using System;

namespace JetBrains.Util.Caches
{
  /// <summary>
  /// A cache of values by key, which may drop entries at any time.
  /// </summary>
  public interface IDictionaryBasedCache<TKey, TValue>
  {
    TValue GetOrCreate<TKeyInheritor>(TKeyInheritor key, Func<TKeyInheritor, TValue> provider) where TKeyInheritor : TKey;
    TValue GetOrCreate<TKeyInheritor, TParam>(TKeyInheritor key, TParam param, Func<TKeyInheritor, TParam, TValue> provider) where TKeyInheritor : TKey;
    TKey TryGetInternedKey(TKey key);
    void Add(TKey key, TValue value);
    bool Remove(TKey key);
    bool ContainsKey(TKey key);
    void Clear();
  }
}
