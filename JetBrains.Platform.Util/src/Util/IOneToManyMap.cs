using System.Collections.Generic;

namespace JetBrains.Util
{
  /// <summary>
  /// A map from a key to a collection of values.
  /// </summary>
  public interface IOneToManyMap<TKey, TValue, TCollection> : IEnumerable<KeyValuePair<TKey, TCollection>>
    where TCollection : ICollection<TValue>
  {
    void Add(TKey key, TValue value);
    bool Remove(TKey key, TValue value);
  }
}
