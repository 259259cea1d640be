/*
 * Lets callers build a KeyValuePair with its type arguments inferred from the key and value.
 */
using System.Collections.Generic;

namespace JetBrains.Util
{
  public static class KeyValuePair
  {
    public static KeyValuePair<TKey, TValue> Of<TKey, TValue>(TKey key, TValue value)
    {
      return new KeyValuePair<TKey, TValue>(key, value);
    }
  }
}
