using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Settings
{
  public static class SettingsStoreIndexedKeysEx
  {
    /// <summary>
    /// Enumerates the existing indexed keys of the key class, with the default settings
    /// optimization.
    /// </summary>
    [NotNull]
    public static IEnumerable<Pair<TKeyIndex, TKeyClass>> EnumIndexedKeys<TKeyIndex, TKeyClass>([NotNull] this IContextBoundSettingsStore thіs, [CanBeNull] IDictionary<SettingsKey, object> parentKeyIndices = null)
    {
      return thіs.EnumIndexedKeys<TKeyIndex, TKeyClass>(parentKeyIndices, SettingsOptimization.OptimizeDefault);
    }
  }
}
