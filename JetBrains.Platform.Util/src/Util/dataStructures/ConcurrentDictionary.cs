namespace JetBrains.Util.dataStructures
{
  /// <summary>
  /// A dictionary safe for use from several threads at once: the framework's concurrent dictionary under the name the
  /// platform's callers use.
  /// </summary>
  public class ConcurrentDictionary<TKey, TValue> : System.Collections.Concurrent.ConcurrentDictionary<TKey, TValue>
  {
  }
}
