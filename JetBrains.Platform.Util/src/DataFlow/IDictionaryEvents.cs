using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// An observable dictionary: a collection of pairs with the signals of ICollectionEvents.
  /// </summary>
  public interface IDictionaryEvents<TKey, TValue> : ICollectionEvents<KeyValuePair<TKey, TValue>>, IDictionary<TKey, TValue>
  {
    bool NullPairKeysAllowed { get; }
    bool NullPairValuesAllowed { get; }
    TValue this[TKey key, object cookie] { set; }
    TValue TryGetValue(TKey key, [NotNull] Func<TValue> funcCreateIfMissing);
  }
}
